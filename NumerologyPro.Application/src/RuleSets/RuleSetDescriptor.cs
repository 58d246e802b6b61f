/*
 * Pairs a calculation profile with the id, text and editability shown for it.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Rulesets;

public sealed record RuleSetDescriptor(
    string RuleSetId,
    string DisplayName,
    string Category,
    bool Editable,
    string Description,
    CalculationProfile Profile
);
