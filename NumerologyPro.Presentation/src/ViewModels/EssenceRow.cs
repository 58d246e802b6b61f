/*
 * Immutable row of preformatted strings, plus IsCurrent to flag the current period.
 */
namespace NumerologyPro.Presentation.ViewModels;

public sealed record EssenceRow(
    string Year,
    string Age,
    string EssenceLabel,
    string TransitLabel,
    string Guide,
    string PersonalYearLabel,
    bool IsCurrent);
