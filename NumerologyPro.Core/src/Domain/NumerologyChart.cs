namespace NumerologyPro.Core.Domain;

/// <summary>
/// Immutable chart returned by the calculation engine.
/// </summary>
public sealed record NumerologyChart(
    BirthProfile Input,
    CalculationProfile Profile,
    CoreNumber LifePath,
    CoreNumber Expression,
    CoreNumber SoulUrge,
    CoreNumber Personality,
    CoreNumber Birthday,
    CoreNumber Maturity,
    CoreNumber PersonalYear,
    CoreNumber PersonalMonth,
    CoreNumber PersonalDay,
    IReadOnlyList<PinnacleEntry> Pinnacles,
    IReadOnlyList<ChallengeEntry> Challenges,
    IReadOnlyList<int> HiddenPassions,
    IReadOnlyList<int> KarmicLessons,
    IReadOnlyList<KarmicDebtHit> KarmicDebts,
    IReadOnlyList<LetterValue> Letters,
    string NormalizedSpelling,
    DateOnly ReferenceDate,
    SpellingVariantResult AltSpelling);
