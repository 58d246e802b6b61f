/*
 * Turns one finished numerology chart, plus a list of personal-year points and monthly cycle rows,
 * into fixed Japanese strings, table rows and bar-chart points for display. All the work happens
 * once, in the constructor. It calls the catalog lookups for themes and guides, and the advanced,
 * essence, universal and SVG helpers for derived data. One age, taken from the reference date, is
 * shared by the pinnacle, challenge, life-cycle and current-essence sections. Only the Current*Row
 * properties and the label and theme pass-throughs are worked out again each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// Nothing can be set after construction, so a changed chart or reference date needs a new
/// instance.
/// </summary>
public sealed class ChartPresenter
{
    /// <summary>
    /// yearSeries drives the year table, the essence table and the year graph. monthlyCycles is
    /// copied into the month table and supplies the month-bar labels when it is long enough.
    /// </summary>
    public ChartPresenter(
        NumerologyChart chart,
        IReadOnlyList<PersonalYearPoint> yearSeries,
        IReadOnlyList<CycleRowDto> monthlyCycles)
    {
        Chart = chart;
        var profile = chart.Input;

        HeaderLine = $"{profile.DisplayName} 様（{profile.BirthDate:yyyy/MM/dd}・{GenderLabel(profile.Gender)}）";
        SpellingLabel = $"数秘用つづり: {chart.NormalizedSpelling}";
        RuleSetLabel = chart.Profile.DisplayName;
        // The year comes from the chart's reference date, not the system clock, so a past or
        // future reading shows that year.
        PersonalYearLabel = $"今年（{chart.ReferenceDate.Year}年）はパーソナルイヤー {chart.PersonalYear.Label}";
        ReferenceDateLabel = $"基準日 {chart.ReferenceDate:yyyy/MM/dd}";

        CoreNumberRows =
        [
            BuildRow("ライフパス", "人生の幹・運命数", chart.LifePath),
            BuildRow("ディスティニー", "社会で果たす表現", chart.Expression),
            BuildRow("ソウル", "心の奥の欲求（母音）", chart.SoulUrge),
            BuildRow("パーソナリティ", "周囲に映る顔（子音）", chart.Personality),
            BuildRow("バースデー", "日々の武器（生まれ日）", chart.Birthday),
            BuildRow("マチュリティ", "人生後半の成熟テーマ", chart.Maturity),
            BuildRow("パーソナルイヤー", $"{chart.ReferenceDate.Year}年の流れ", chart.PersonalYear),
            BuildRow("パーソナルマンス", $"{chart.ReferenceDate.Month}月の流れ", chart.PersonalMonth),
            BuildRow("パーソナルデー", "基準日の流れ", chart.PersonalDay),
        ];

        // There is one row per letter, in the chart's own order, each tagged as vowel or
        // consonant.
        LetterRows = chart.Letters
            .Select(l => new LetterRow(l.Letter.ToString(), l.Value.ToString(),
                l.IsVowel ? "母音" : "子音"))
            .ToArray();

        // Each letter counts as either a vowel or a consonant, so VowelSum plus ConsonantSum
        // always equals LetterTotal.
        VowelSum = chart.Letters.Where(l => l.IsVowel).Sum(l => l.Value).ToString();
        ConsonantSum = chart.Letters.Where(l => !l.IsVowel).Sum(l => l.Value).ToString();
        LetterTotal = chart.Letters.Sum(l => l.Value).ToString();
        // Each chain is joined with arrows, so a chain a, b, c is shown as "a → b → c".
        ReductionNote = $"ライフパス: {string.Join(" → ", chart.LifePath.ReductionChain)} ／ " +
                        $"ディスティニー: {string.Join(" → ", chart.Expression.ReductionChain)}";

        // This counts how often each letter value occurs and skips values of zero or below. For
        // example, letter values 1, 1 and 5 give {1:2, 5:1}.
        var counts = new Dictionary<int, int>();
        foreach (var letter in chart.Letters.Where(l => l.Value > 0))
            counts[letter.Value] = counts.GetValueOrDefault(letter.Value) + 1;
        // maxCount is never below 1, so the scaling below cannot divide by zero, even for a name
        // with no counted letters.
        var maxCount = Math.Max(1, counts.Values.Count > 0 ? counts.Values.Max() : 1);

        // There is one row per base number, with a bar length scaled so the most frequent value
        // reaches 180. With counts {1:2, 5:1}, digit 1 gets 180, digit 5 gets 90 and absent digits
        // get 0. Math.Round rounds halves to even, so 22.5 becomes 22.
        DigitRows = NumberCatalog.BaseNumbers.Select(d =>
        {
            var c = counts.GetValueOrDefault(d);
            // Hidden passions are checked first, so a number in both lists shows only the
            // hidden-passion label.
            var special = chart.HiddenPassions.Contains(d) ? "ヒドゥンパッション"
                : chart.KarmicLessons.Contains(d) ? "カルミックレッスン（欠落）" : "";
            return new DigitRow(d.ToString(), c, Math.Round(c / (double)maxCount * 180), special);
        }).ToArray();

        // Age is the difference between years alone, ignoring month and day, so someone born in
        // 1990 counts as 35 for the whole of 2025. It is clamped at 0 when the birth year is after
        // the reference year.
        var age = Math.Max(0, chart.ReferenceDate.Year - profile.BirthDate.Year);
        PinnacleRows = chart.Pinnacles.Select(p =>
        {
            var period = $"第{p.Index}期 {p.PeriodLabel}";
            var number = p.Number.Label;
            var theme = NumberCatalog.Theme(p.Number.Value);
            var guide = NumberCatalog.PinnacleGuide(p.Number.Value);
            // A period is current when age falls inside its inclusive start and end ages. A
            // missing EndAge means the period is open-ended.
            var isCurrent = age >= p.StartAge && (!p.EndAge.HasValue || age <= p.EndAge.Value);
            return new PinnacleRow(period, number, theme, guide, isCurrent);
        }).ToArray();

        ChallengeRows = chart.Challenges.Select(c =>
        {
            var period = $"第{c.Index}期 {c.PeriodLabel}";
            // The challenge number is shown as its raw value, with no master or debt label.
            var number = c.Value.ToString();
            var guide = NumberCatalog.ChallengeGuide(c.Value);
            var isCurrent = age >= c.StartAge && (!c.EndAge.HasValue || age <= c.EndAge.Value);
            return new ChallengeRow(period, number, guide, isCurrent);
        }).ToArray();

        // The current row is chosen by matching the calendar year against the reference year, not
        // by age.
        YearRows = yearSeries.Select(p => new YearRow(
            $"{p.Year}年",
            $"{p.Age}歳",
            p.Number.Label,
            NumberCatalog.Theme(p.Number.Value),
            NumberCatalog.PersonalYearGuide(p.Number.Value),
            p.Year == chart.ReferenceDate.Year)).ToArray();

        MonthRows = monthlyCycles.Select(m => new MonthRow(m.Period, m.NumberLabel, m.Theme, m.Note)).ToArray();

        // Rows are always grouped in this order: karmic debts, then lessons, then hidden passions.
        var karmic = new List<KarmicRow>();
        foreach (var hit in chart.KarmicDebts)
            karmic.Add(new KarmicRow("カルミックデット", $"{hit.Source} {hit.Debt}",
                NumberCatalog.KarmicDebtMeaning(hit.Debt)));
        foreach (var lesson in chart.KarmicLessons)
            karmic.Add(new KarmicRow("カルミックレッスン", lesson.ToString(), NumberCatalog.KarmicLessonMeaning(lesson)));
        foreach (var passion in chart.HiddenPassions)
            karmic.Add(new KarmicRow("ヒドゥンパッション", passion.ToString(),
                $"{NumberCatalog.Theme(passion)}への強い情熱（名前に最多の数）"));
        KarmicRows = karmic;
        // Each label shows a placeholder when its list is empty. Otherwise the values are joined
        // with "・".
        HiddenPassionLabel = chart.HiddenPassions.Count == 0 ? "—" : string.Join("・", chart.HiddenPassions);
        KarmicLessonLabel = chart.KarmicLessons.Count == 0 ? "なし（全数バランス型）" : string.Join("・", chart.KarmicLessons);
        KarmicDebtLabel = chart.KarmicDebts.Count == 0 ? "なし"
            : string.Join("・", chart.KarmicDebts.Select(k => $"{k.Source}{k.Debt}"));

        // This is an empty string when the chart has no alternate spelling.
        AltSpellingNote = chart.AltSpelling is null ? ""
            : $"別表記「{chart.AltSpelling.Spelling}」: " +
              $"ディスティニー{chart.AltSpelling.Expression.Label}・" +
              $"ソウル{chart.AltSpelling.SoulUrge.Label}・" +
              $"パーソナリティ{chart.AltSpelling.Personality.Label}";

        // Pinnacle i is paired with challenge i by position. When there are fewer challenges, the
        // challenge column shows "—".
        var lifeCycles = new List<LifeCycleRow>();
        for (var i = 0; i < chart.Pinnacles.Count; i++)
        {
            var p = chart.Pinnacles[i];
            var c = i < chart.Challenges.Count ? chart.Challenges[i] : null;
            var fromYear = profile.BirthDate.Year + p.StartAge;
            // Calendar years come from birth year plus age. For birth year 1990 with ages 0 to 31,
            // this gives "1990〜2021年". With an open end from 31, it gives "2021年〜".
            var toText = p.EndAge is { } end ? $"{fromYear}〜{profile.BirthDate.Year + end}年" : $"{fromYear}年〜";
            var isCurrent = age >= p.StartAge && (!p.EndAge.HasValue || age <= p.EndAge.Value);
            lifeCycles.Add(new LifeCycleRow(
                $"第{p.Index}期 {p.PeriodLabel}", toText,
                $"{p.Number.Label}（{NumberCatalog.Theme(p.Number.Value)}）",
                c is null ? "—" : c.Value.ToString(),
                NumberCatalog.PinnacleGuide(p.Number.Value),
                isCurrent));
        }
        LifeCycleRows = lifeCycles;

        // The advanced results are computed here from the chart rather than passed in.
        var advanced = AdvancedNumerologyCalculator.Compute(chart);
        // Max throws on an empty sequence, so the advanced Inclusion list must have at least one
        // entry. Bars are scaled so the largest count reaches 150.
        var maxInclusion = Math.Max(1, advanced.Inclusion.Max(c => c.Count));
        InclusionRows = advanced.Inclusion.Select(c => new InclusionRow(
            c.Number.ToString(), c.Count, c.Expected.ToString("0.#"), c.Intensity, c.Note,
            Math.Round(c.Count / (double)maxInclusion * 150))).ToArray();
        // The "0.#" format keeps at most one decimal: 2.333 shows as "2.3" and 3.0 as "3". The
        // value itself comes from the advanced result.
        ExpectedPerNumberLabel = $"1文字あたりの期待出現数 {advanced.ExpectedPerNumber:0.#}（名前{chart.Letters.Count}文字÷9）";
        SubconsciousSelfLabel = $"サブコンシャスセルフ {advanced.SubconsciousSelf}（名前に現れる数の種類）";
        SubconsciousSelfGuide = AdvancedNumberCatalog.SubconsciousSelfGuide(advanced.SubconsciousSelf);

        // Planes must be non-empty for Max. DominantPlane must match one plane, or First below
        // throws.
        var maxPlane = Math.Max(1, advanced.Planes.Max(p => p.LetterCount));
        PlaneRows = advanced.Planes.Select(p => new PlaneRow(
            p.Label, p.LetterCount, p.ReducedValue.ToString(), p.Letters,
            Math.Round(p.LetterCount / (double)maxPlane * 150),
            AdvancedNumberCatalog.PlaneGuide(p.Plane), p.Plane == advanced.DominantPlane)).ToArray();
        DominantPlaneLabel = advanced.Planes.First(p => p.Plane == advanced.DominantPlane).Label;
        DominantPlaneGuide = AdvancedNumberCatalog.PlaneGuide(advanced.DominantPlane);

        BridgeRows = advanced.Bridges.Select(b => new BridgeRow(
            b.Name, b.Value.ToString(), AdvancedNumberCatalog.BridgeGuide(b.Value))).ToArray();

        // There are always three rows, in fixed order: cornerstone, capstone, first vowel.
        SpecialLetterRows =
        [
            new SpecialLetterRow("要石（最初の文字）", advanced.Cornerstone.Letter.ToString(),
                advanced.Cornerstone.Value.ToString(), advanced.Cornerstone.Trait),
            new SpecialLetterRow("冠石（最後の文字）", advanced.Capstone.Letter.ToString(),
                advanced.Capstone.Value.ToString(), advanced.Capstone.Trait),
            new SpecialLetterRow("第一母音（内なる素顔）", advanced.FirstVowel.Letter.ToString(),
                advanced.FirstVowel.Value.ToString(), advanced.FirstVowel.Trait),
        ];
        // A balance number of 0 is shown as a dash, but its guide is still looked up with 0.
        BalanceLabel = advanced.BalanceNumber == 0 ? "—" : advanced.BalanceNumber.ToString();
        BalanceGuide = AdvancedNumberCatalog.BalanceGuide(advanced.BalanceNumber);
        CornerstoneSummary = $"要石 {advanced.Cornerstone.Letter}（{advanced.Cornerstone.Value}）・" +
                             $"冠石 {advanced.Capstone.Letter}（{advanced.Capstone.Value}）・" +
                             $"第一母音 {advanced.FirstVowel.Letter}";

        // ToDictionary throws on duplicate keys, so each year may appear only once in yearSeries.
        var pyByYear = yearSeries.ToDictionary(p => p.Year, p => p.Number.Label);
        EssenceRows = yearSeries.Select(p =>
        {
            // The essence uses the point's own Age from the series, not the year-difference age
            // computed above.
            var essence = EssenceTransitCalculator.ForAge(chart, p.Age);
            return new EssenceRow(
                $"{p.Year}年", $"{p.Age}歳", essence.Essence.Label, essence.TransitLabel,
                AdvancedNumberCatalog.EssenceGuide(essence.Essence.Value), pyByYear.GetValueOrDefault(p.Year, p.Number.Label),
                p.Year == chart.ReferenceDate.Year);
        }).ToArray();
        // The current essence uses the year-difference age, so it follows the same
        // birthday-agnostic rule as the pinnacles.
        var nowEssence = EssenceTransitCalculator.ForAge(chart, age);
        CurrentEssenceLabel = $"今年のエッセンスは {nowEssence.Essence.Label}（トランジット {nowEssence.TransitLabel}）";
        CurrentEssenceGuide = AdvancedNumberCatalog.EssenceGuide(nowEssence.Essence.Value);

        // Universal numbers depend only on the reference date and the chart's rule profile. Each
        // row sets the world value beside the person's matching personal value.
        var universal = UniversalNumberCalculator.For(chart.ReferenceDate, chart.Profile);
        UniversalRows =
        [
            new UniversalRow($"ユニバーサルイヤー（{universal.Date.Year}年）",
                universal.UniversalYear.Label, NumberCatalog.Theme(universal.UniversalYear.Value),
                "あなたのパーソナルイヤーは " + chart.PersonalYear.Label),
            new UniversalRow($"ユニバーサルマンス（{universal.Date.Month}月）",
                universal.UniversalMonth.Label, NumberCatalog.Theme(universal.UniversalMonth.Value),
                "あなたのパーソナルマンスは " + chart.PersonalMonth.Label),
            new UniversalRow("ユニバーサルデー（基準日）",
                universal.UniversalDay.Label, NumberCatalog.Theme(universal.UniversalDay.Value),
                "あなたのパーソナルデーは " + chart.PersonalDay.Label),
        ];

        // The label is the two-digit year, such as 2025 → "25". The tooltip text is the unreduced
        // number. Height is the reduced digit scaled to 110, so 7 gives round(85.56) = 86.
        YearGraphBars = yearSeries.Select(p => new BarPoint((p.Year % 100).ToString("00"), p.Number.Value.ToString(),
            Math.Round(NumberReducer.ReduceToSingleDigit(p.Number.Value) / 9.0 * 110),
            p.Year == chart.ReferenceDate.Year)).ToArray();
        // There are always twelve bars, for months 1 through 12. The height for month m reduces
        // PersonalYear.Value + m. For example, personal year 5 and month 3 give 8, and a height of
        // round(97.78) = 98.
        MonthGraphBars = Enumerable.Range(1, 12).Select(m =>
        {
            var reduced = NumberReducer.ReduceToSingleDigit(chart.PersonalYear.Value + m);
            // The label is taken from monthlyCycles[m - 1] when that index exists, which assumes
            // the list runs in month order starting with January. Otherwise the reduced digit is
            // used.
            return new BarPoint($"{m}", monthlyCycles.Count >= m ? monthlyCycles[m - 1].NumberLabel : reduced.ToString(),
                Math.Round(reduced / 9.0 * 110), m == chart.ReferenceDate.Month);
        }).ToArray();

        NumberWheelSvg = ChartSvgBuilder.NumberWheelSvg(chart);
    }

    public NumerologyChart Chart { get; }
    public string HeaderLine { get; }
    public string SpellingLabel { get; }
    public string RuleSetLabel { get; }
    public string PersonalYearLabel { get; }
    public string ReferenceDateLabel { get; }
    public IReadOnlyList<CoreNumberRow> CoreNumberRows { get; }
    public IReadOnlyList<LetterRow> LetterRows { get; }
    public string VowelSum { get; }
    public string ConsonantSum { get; }
    public string LetterTotal { get; }
    public string ReductionNote { get; }
    public IReadOnlyList<DigitRow> DigitRows { get; }
    public IReadOnlyList<PinnacleRow> PinnacleRows { get; }
    public IReadOnlyList<ChallengeRow> ChallengeRows { get; }
    public IReadOnlyList<YearRow> YearRows { get; }
    public IReadOnlyList<MonthRow> MonthRows { get; }
    public IReadOnlyList<KarmicRow> KarmicRows { get; }
    public IReadOnlyList<LifeCycleRow> LifeCycleRows { get; }
    public string HiddenPassionLabel { get; }
    public string KarmicLessonLabel { get; }
    public string KarmicDebtLabel { get; }
    public string AltSpellingNote { get; }
    public IReadOnlyList<InclusionRow> InclusionRows { get; }
    public string ExpectedPerNumberLabel { get; }
    public string SubconsciousSelfLabel { get; }
    public string SubconsciousSelfGuide { get; }
    public IReadOnlyList<PlaneRow> PlaneRows { get; }
    public string DominantPlaneLabel { get; }
    public string DominantPlaneGuide { get; }
    public IReadOnlyList<BridgeRow> BridgeRows { get; }
    public IReadOnlyList<SpecialLetterRow> SpecialLetterRows { get; }
    public string BalanceLabel { get; }
    public string BalanceGuide { get; }
    public string CornerstoneSummary { get; }
    public IReadOnlyList<EssenceRow> EssenceRows { get; }
    public string CurrentEssenceLabel { get; }
    public string CurrentEssenceGuide { get; }
    public IReadOnlyList<UniversalRow> UniversalRows { get; }
    public IReadOnlyList<BarPoint> YearGraphBars { get; }
    public IReadOnlyList<BarPoint> MonthGraphBars { get; }
    /// <summary>
    /// This falls back to the first row when none is marked current, and to the default value when
    /// the list is empty.
    /// </summary>
    public YearRow CurrentYearRow => YearRows.FirstOrDefault(y => y.IsCurrent) ?? YearRows.FirstOrDefault();
    public PinnacleRow CurrentPinnacleRow =>
        PinnacleRows.FirstOrDefault(p => p.IsCurrent) ?? PinnacleRows.FirstOrDefault();
    public EssenceRow CurrentEssenceRow => EssenceRows.FirstOrDefault(e => e.IsCurrent) ?? EssenceRows.FirstOrDefault();
    public string NumberWheelSvg { get; }

    /// <summary>
    /// These read straight from Chart on every access rather than being stored.
    /// </summary>
    public string LifePathLabel => Chart.LifePath.Label;
    public string ExpressionLabel => Chart.Expression.Label;
    public string SoulUrgeLabel => Chart.SoulUrge.Label;
    public string PersonalityLabel => Chart.Personality.Label;
    public string BirthdayLabel => Chart.Birthday.Label;
    public string MaturityLabel => Chart.Maturity.Label;
    public string LifePathTheme => NumberCatalog.Theme(Chart.LifePath.Value);
    public string ExpressionTheme => NumberCatalog.Theme(Chart.Expression.Value);
    public string SoulUrgeTheme => NumberCatalog.Theme(Chart.SoulUrge.Value);
    public string PersonalityTheme => NumberCatalog.Theme(Chart.Personality.Value);
    public string BirthdayTheme => NumberCatalog.Theme(Chart.Birthday.Value);
    public string MaturityTheme => NumberCatalog.Theme(Chart.Maturity.Value);

    /// <summary>
    /// The karmic debt tag is "KD" followed by the debt number when present, and empty otherwise.
    /// The master flag is passed through unchanged.
    /// </summary>
    private static CoreNumberRow BuildRow(string name, string reading, CoreNumber number) =>
        new(name, reading, number.Label, NumberCatalog.Theme(number.Value), NumberCatalog.Keywords(number.Value),
            number.IsMaster, number.KarmicDebt is { } kd ? $"KD{kd}" : "");

    /// <summary>
    /// Any gender value other than male or female maps to the unspecified label.
    /// </summary>
    private static string GenderLabel(FortuneKit.Domain.Gender gender) => gender switch
    {
        FortuneKit.Domain.Gender.Male => "男性",
        FortuneKit.Domain.Gender.Female => "女性",
        _ => "性別未指定",
    };
}
