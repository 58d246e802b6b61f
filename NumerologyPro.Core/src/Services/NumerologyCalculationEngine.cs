/*
 * Builds a full numerology chart from a birth profile, a ruleset and a reference date. Name
 * letters are cleaned and valued once, and their sums feed the destiny, soul and personality
 * numbers. The birth date feeds the life path, birthday, pinnacles and challenges. The personal
 * year chains into the month and day of the reference date. The pinnacle ages derived from the
 * life path are reused by the challenges, so pinnacles must be computed first.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

public sealed class NumerologyCalculationEngine : INumerologyCalculationEngine
{
    public NumerologyChart Compute(BirthProfile profile, CalculationProfile ruleset, DateOnly referenceDate)
    {
        var cleaned = LetterValueTable.CleanLetters(profile.RomanSpelling);
        var letters = BuildLetters(cleaned, ruleset);

        // Soul sums only letters marked as vowels and personality sums the rest, so their
        // unreduced totals always add up to the destiny total.
        var destinyTotal = letters.Sum(l => (long)l.Value);
        var destiny = NumberReducer.Reduce(destinyTotal, ruleset);
        var soul = NumberReducer.Reduce(letters.Where(l => l.IsVowel).Sum(l => (long)l.Value), ruleset);
        var personality = NumberReducer.Reduce(letters.Where(l => !l.IsVowel).Sum(l => (long)l.Value), ruleset);

        var lifePath = ComputeLifePath(profile.BirthDate, ruleset);
        var birthday = ComputeBirthdayNumber(profile.BirthDate.Day, ruleset);
        // Maturity adds the already reduced values, so a kept master number such as 11 enters the
        // sum as 11, not 2.
        var maturity = NumberReducer.Reduce(lifePath.Value + destiny.Value, ruleset);

        var personalYear = ComputePersonalYear(profile.BirthDate, referenceDate.Year, ruleset);
        // Month and day chain on the reduced value of the previous cycle. For example, year 5 in
        // month 12 gives 17, then 8; day 23 then gives 31, then 4.
        var personalMonth = ReduceCycle(personalYear.Value + referenceDate.Month, ruleset);
        var personalDay = ReduceCycle(personalMonth.Value + referenceDate.Day, ruleset);

        var pinnacles = ComputePinnacles(profile.BirthDate, lifePath, ruleset);
        var challenges = ComputeChallenges(profile.BirthDate, pinnacles);

        var hiddenPassions = ComputeHiddenPassions(letters);
        var karmicLessons = ComputeKarmicLessons(letters);
        var karmicDebts = CollectKarmicDebts(
            ("ライフパス", lifePath), ("ディスティニー", destiny), ("ソウル", soul),
            ("パーソナリティ", personality), ("バースデー", birthday), ("マチュリティ", maturity));

        var altSpelling = ComputeAltSpelling(profile.AltSpelling, ruleset);

        return new NumerologyChart(
            profile, ruleset,
            lifePath, destiny, soul, personality, birthday, maturity,
            personalYear, personalMonth, personalDay,
            pinnacles, challenges, hiddenPassions, karmicLessons, karmicDebts,
            letters, cleaned, referenceDate, altSpelling);
    }

    public IReadOnlyList<PersonalYearPoint> PersonalYearSeries(NumerologyChart chart, int fromYear, int count)
    {
        var result = new List<PersonalYearPoint>(count);
        for (var y = fromYear; y < fromYear + count; y++)
        {
            var n = ComputePersonalYear(chart.Input.BirthDate, y, chart.Profile);
            // The age is only the difference in years and ignores whether the birthday has passed.
            result.Add(new PersonalYearPoint(y, y - chart.Input.BirthDate.Year, n));
        }
        return result;
    }

    // -------- helpers --------

    private static List<LetterValue> BuildLetters(string cleaned, CalculationProfile ruleset)
    {
        var list = new List<LetterValue>(cleaned.Length);
        for (var i = 0; i < cleaned.Length; i++)
        {
            var value = LetterValueTable.ValueOf(cleaned[i], ruleset.LetterMap);
            var isVowel = LetterValueTable.IsVowelAt(cleaned, i, ruleset.YClassification);
            list.Add(new LetterValue(cleaned[i], value, isVowel));
        }
        return list;
    }

    private static CoreNumber ComputeLifePath(DateOnly birthDate, CalculationProfile ruleset)
    {
        // The DigitSumAll method sums the raw digits of year, month and day, then reduces once. For
        // example, 1990-12-25 gives 19+3+7=29, then 11.
        if (ruleset.LifePath == LifePathMethod.DigitSumAll)
        {
            var total = NumberReducer.SumDigits(birthDate.Year) + NumberReducer.SumDigits(birthDate.Month) + NumberReducer.SumDigits(birthDate.Day);
            return NumberReducer.Reduce(total, ruleset);
        }

        // Otherwise each part is reduced on its own first, and only the final reduction is checked
        // for debt. For example, 1990-12-25 gives 1, 3 and 7, which sum to 11.
        var y = NumberReducer.Reduce(NumberReducer.SumDigits(birthDate.Year), ruleset);
        var m = NumberReducer.Reduce(birthDate.Month, ruleset);
        var d = NumberReducer.Reduce(birthDate.Day, ruleset);
        return NumberReducer.Reduce(y.Value + m.Value + d.Value, ruleset);
    }

    public static CoreNumber ComputeBirthdayNumber(int day, CalculationProfile ruleset)
    {
        // Only the PreserveMaster birthday mode keeps master numbers, so day 22 otherwise becomes 4. Days
        // 13, 14, 16 and 19 still report a debt when debt checking is on.
        var mode = ruleset.BirthdayNumber == BirthdayNumberMode.PreserveMaster
            ? ruleset.MasterNumber
            : MasterNumberMode.ReduceAll;
        return NumberReducer.Reduce(day, mode, ruleset.KarmicDebt);
    }

    private static CoreNumber ComputePersonalYear(DateOnly birthDate, int targetYear, CalculationProfile ruleset)
    {
        // Uses the birth month and day with the target year's digits. For example, birth 12-25 in
        // 2024 gives 3+7+8=18, then 9.
        var total = NumberReducer.SumDigits(birthDate.Month) + NumberReducer.SumDigits(birthDate.Day) + NumberReducer.SumDigits(targetYear);
        return ReduceCycle(total, ruleset);
    }

    private static CoreNumber ReduceCycle(long total, CalculationProfile ruleset)
    {
        // Cycle numbers never report karmic debt, and they keep master numbers only in
        // PreserveMaster cycle mode.
        var mode = ruleset.PersonalCycle == PersonalCycleMode.PreserveMaster
            ? ruleset.MasterNumber
            : MasterNumberMode.ReduceAll;
        return NumberReducer.Reduce(total, mode, KarmicDebtMode.None);
    }

    private static List<PinnacleEntry> ComputePinnacles(DateOnly birthDate, CoreNumber lifePath, CalculationProfile ruleset)
    {
        // Pinnacles follow the master number mode but never report karmic debt.
        var m = NumberReducer.Reduce(birthDate.Month, ruleset.MasterNumber, KarmicDebtMode.None).Value;
        var d = NumberReducer.Reduce(birthDate.Day, ruleset.MasterNumber, KarmicDebtMode.None).Value;
        var y = NumberReducer.Reduce(NumberReducer.SumDigits(birthDate.Year), ruleset.MasterNumber, KarmicDebtMode.None).Value;

        var p1 = NumberReducer.Reduce(m + d, ruleset.MasterNumber, KarmicDebtMode.None);
        var p2 = NumberReducer.Reduce(d + y, ruleset.MasterNumber, KarmicDebtMode.None);
        var p3 = NumberReducer.Reduce(p1.Value + p2.Value, ruleset.MasterNumber, KarmicDebtMode.None);
        var p4 = NumberReducer.Reduce(m + y, ruleset.MasterNumber, KarmicDebtMode.None);

        // The first pinnacle ends at 36 minus the life path reduced to one digit, so life path 11
        // gives 34. Each later pinnacle then spans nine years, giving 35–43 and 44–52, and the
        // fourth has no end age.
        var end1 = 36 - NumberReducer.ReduceToSingleDigit(lifePath.Value);
        const int span = 9;

        return new List<PinnacleEntry>
        {
            new(1, p1, 0,              end1),
            new(2, p2, end1 + 1,       end1 + span),
            new(3, p3, end1 + span + 1,end1 + span * 2),
            new(4, p4, end1 + span * 2 + 1, null),
        };
    }

    private static List<ChallengeEntry> ComputeChallenges(DateOnly birthDate, IReadOnlyList<PinnacleEntry> pinnacles)
    {
        // Every part is reduced to a single digit whatever the master mode, so each challenge lies
        // between 0 and 8. For example, 1990-12-25 gives 3, 7 and 1, which yield challenges 4, 6,
        // 2 and 2.
        var m = NumberReducer.ReduceToSingleDigit(birthDate.Month);
        var d = NumberReducer.ReduceToSingleDigit(birthDate.Day);
        var y = NumberReducer.ReduceToSingleDigit(NumberReducer.SumDigits(birthDate.Year));

        var c1 = Math.Abs(m - d);
        var c2 = Math.Abs(d - y);
        var c3 = Math.Abs(c1 - c2);
        var c4 = Math.Abs(m - y);

        return new List<ChallengeEntry>
        {
            new(1, c1, pinnacles[0].StartAge, pinnacles[0].EndAge),
            new(2, c2, pinnacles[1].StartAge, pinnacles[1].EndAge),
            new(3, c3, pinnacles[2].StartAge, pinnacles[2].EndAge),
            new(4, c4, pinnacles[3].StartAge, pinnacles[3].EndAge),
        };
    }

    private static List<int> ComputeHiddenPassions(IReadOnlyList<LetterValue> letters)
    {
        var counts = CountDigits(letters);
        // Letters valued 0 are not counted, so a name with no valued letters yields an empty list.
        // On ties, every digit sharing the highest count is returned in ascending order.
        var max = counts.Values.Count > 0 ? counts.Values.Max() : 0;
        if (max == 0) return new List<int>();
        return counts.Where(kv => kv.Value == max).Select(kv => kv.Key).OrderBy(n => n).ToList();
    }

    private static List<int> ComputeKarmicLessons(IReadOnlyList<LetterValue> letters)
    {
        var counts = CountDigits(letters);
        // A name with no valued letters lists every base number as a lesson.
        return NumberCatalog.BaseNumbers.Where(n => !counts.ContainsKey(n) || counts[n] == 0).ToList();
    }

    private static Dictionary<int, int> CountDigits(IReadOnlyList<LetterValue> letters)
    {
        var counts = new Dictionary<int, int>();
        foreach (var l in letters.Where(l => l.Value > 0))
        {
            counts[l.Value] = counts.GetValueOrDefault(l.Value) + 1;
        }
        return counts;
    }

    /// <summary>
    /// Keeps, in argument order, only the numbers whose reduction hit a debt value, each paired
    /// with its Japanese label.
    /// </summary>
    private static List<KarmicDebtHit> CollectKarmicDebts(params (string Label, CoreNumber Number)[] numbers) =>
        numbers.Where(n => n.Number.KarmicDebt is not null)
            .Select(n => new KarmicDebtHit(n.Label, n.Number.KarmicDebt!.Value))
            .ToList();

    private static SpellingVariantResult? ComputeAltSpelling(string? altSpelling, CalculationProfile ruleset)
    {
        // Returns null when the alternate spelling is blank or has nothing left after cleaning, so
        // no variant is reported in the chart.
        if (string.IsNullOrWhiteSpace(altSpelling)) return null;
        var cleaned = LetterValueTable.CleanLetters(altSpelling);
        if (cleaned.Length == 0) return null;

        var letters = BuildLetters(cleaned, ruleset);
        var destiny = NumberReducer.Reduce(letters.Sum(l => (long)l.Value), ruleset);
        var soul = NumberReducer.Reduce(letters.Where(l => l.IsVowel).Sum(l => (long)l.Value), ruleset);
        var personality = NumberReducer.Reduce(letters.Where(l => !l.IsVowel).Sum(l => (long)l.Value), ruleset);

        return new SpellingVariantResult(cleaned, destiny, soul, personality);
    }
}
