/*
 * Immutable alert row: client name, headline and detail text.
 */
namespace NumerologyPro.Presentation.Models;

public sealed record CycleAlertItem(string DisplayName, string Headline, string Detail);
