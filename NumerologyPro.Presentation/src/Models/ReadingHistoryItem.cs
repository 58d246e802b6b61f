/*
 * Immutable row of preformatted text for one past reading.
 */
namespace NumerologyPro.Presentation.Models;

public sealed record ReadingHistoryItem(string DateLabel, string Theme, string RuleSetName);
