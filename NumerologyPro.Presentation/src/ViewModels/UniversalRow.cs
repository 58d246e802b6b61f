/*
 * Immutable row whose four fields are all display strings, compared by value.
 */
namespace NumerologyPro.Presentation.ViewModels;

public sealed record UniversalRow(string Kind, string NumberLabel, string Theme, string Note);
