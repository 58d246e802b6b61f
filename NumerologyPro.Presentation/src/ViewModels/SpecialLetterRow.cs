/*
 * Immutable row of four display strings; the record compares by value.
 */
namespace NumerologyPro.Presentation.ViewModels;

public sealed record SpecialLetterRow(string Role, string Letter, string Value, string Trait);
