/*
 * Immutable rule-set choice row with its identifier, labels and an Editable flag.
 */
namespace NumerologyPro.Presentation.Models;

public sealed record RuleSetViewItem(string RuleSetId, string DisplayName, string Description, bool Editable);
