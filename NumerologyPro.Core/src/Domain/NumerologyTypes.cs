/*
 * Immutable records holding numerology results; only the challenge entry derives a value, its
 * age-range label.
 */

namespace NumerologyPro.Core.Domain;

/// <summary>
/// チャレンジ数の 1 期間エントリ。
/// </summary>
public sealed record ChallengeEntry(
    int Index,
    int Value,
    int StartAge,
    int? EndAge)
{
    /// <summary>
    /// A null EndAge marks an open-ended last period, so StartAge 54 gives "54歳〜", while 28 and 36
    /// give "28歳〜36歳".
    /// </summary>
    public string PeriodLabel
        => EndAge is null ? $"{StartAge}歳〜" : $"{StartAge}歳〜{EndAge}歳";
}

public sealed record KarmicDebtHit(string Source, int Debt);

public sealed record LetterValue(char Letter, int Value, bool IsVowel);

public sealed record SpellingVariantResult(
    string Spelling,
    CoreNumber Expression,
    CoreNumber SoulUrge,
    CoreNumber Personality);

/// <summary>
/// One timeline entry pairing a calendar year and age with that year's number.
/// </summary>
public sealed record PersonalYearPoint(int Year, int Age, CoreNumber Number);
