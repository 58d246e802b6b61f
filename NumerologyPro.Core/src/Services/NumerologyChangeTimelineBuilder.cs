/*
 * Collects, for one chart, every date after fromDate and up to toDate on which a personal year,
 * personal month, pinnacle, challenge, essence or universal year number changes, and returns them
 * sorted by date and then by a fixed category rank. Each category is scanned separately with the
 * same filter, date > fromDate && date <= toDate, so a change on fromDate itself counts as the
 * current state rather than an event. The month and essence scans first compute one value before
 * the window, so the first value inside it has something to compare against.
 */
namespace NumerologyPro.Core.Services;

/// <summary>数秘の変化日イベント。</summary>
public sealed record NumerologyChangeEvent(
    System.DateOnly Date,
    string Category,   // パーソナルイヤー / パーソナルマンス / ピナクル / チャレンジ / エッセンス / 世界数
    string Title,
    string Detail);

/// <summary>
/// 鑑定期間中に数秘術ナンバーが切り替わる日（パーソナルイヤー・パーソナルマンス・
/// ピナクル/チャレンジ境界・エッセンス・UY切替）を全期間から抽出する。
/// </summary>
public static class NumerologyChangeTimelineBuilder
{
    public static IReadOnlyList<NumerologyChangeEvent> Build(
        INumerologyCalculationEngine engine,
        Domain.NumerologyChart chart,
        System.DateOnly fromDate,
        System.DateOnly toDate)
    {
        var events = new List<NumerologyChangeEvent>();
        // An empty or reversed period yields an empty list rather than an exception.
        if (toDate <= fromDate) return events;

        var birth = chart.Input.BirthDate;

        // パーソナルイヤー：1月1日が期間の初日より後で、かつ期間内にあるもの。
        var startYear = fromDate.Year;
        // The third argument is toDate.Year - startYear + 2, never below 1; a period from
        // 2025-03-10 to 2026-02-01 gives 3.
        var yearCount = System.Math.Max(1, toDate.Year - startYear + 2);
        foreach (var year in engine.PersonalYearSeries(chart, startYear, yearCount))
        {
            var date = new System.DateOnly(year.Year, 1, 1);
            if (date > fromDate && date <= toDate)
            {
                events.Add(new NumerologyChangeEvent(date, "パーソナルイヤー",
                    $"パーソナルイヤーが{year.Number.Label}へ切り替わり",
                    $"{year.Age}歳・{NumberCatalog.Theme(year.Number.Value)}"));
            }
        }

        // パーソナルマンス：月初の値が前月と変わる月初。
        Domain.CoreNumber? lastMonth = null;
        // Walks month starts from the first of fromDate's month; that first month is never after
        // fromDate, so it only seeds lastMonth, and an event needs a value that differs from the
        // previous month start.
        var cursor = new System.DateOnly(fromDate.Year, fromDate.Month, 1);
        var end = new System.DateOnly(toDate.Year, toDate.Month, 1);
        while (cursor <= end)
        {
            var result = engine.Compute(chart.Input, chart.Profile, cursor);
            if (cursor > fromDate && cursor <= toDate && lastMonth is not null
                && lastMonth.Value != result.PersonalMonth.Value)
            {
                events.Add(new NumerologyChangeEvent(cursor, "パーソナルマンス",
                    $"パーソナルマンスが{result.PersonalMonth.Label}へ切り替わり",
                    NumberCatalog.Theme(result.PersonalMonth.Value)));
            }
            lastMonth = result.PersonalMonth;
            cursor = cursor.AddMonths(1);
        }

        // ピナクル／チャレンジの境界。
        foreach (var p in chart.Pinnacles.Where(p => p.Index != 1))
        {
            // Entries with Index 1 are left out, so only the starts of later periods become
            // events; a start falls on the birthday at StartAge, and DateOnly.AddYears moves a 29
            // February birth to 28 February in common years.
            var date = birth.AddYears(p.StartAge);
            if (date > fromDate && date <= toDate)
            {
                events.Add(new NumerologyChangeEvent(date, "ピナクル",
                    $"ピナクルが第{p.Index}期（{p.Number.Label}）へ切り替わり",
                    $"{p.PeriodLabel}・{NumberCatalog.Theme(p.Number.Value)}"));
            }
        }
        // Challenges follow the same rule as pinnacles, with the raw Value shown in the title.
        foreach (var c in chart.Challenges.Where(c => c.Index != 1))
        {
            var date = birth.AddYears(c.StartAge);
            if (date > fromDate && date <= toDate)
            {
                events.Add(new NumerologyChangeEvent(date, "チャレンジ",
                    $"チャレンジが第{c.Index}期（{c.Value}）へ切り替わり",
                    c.PeriodLabel));
            }
        }

        // エッセンス（基礎数）：誕生日ごとに前年からの切替を確認する。
        var essenceStartAge = System.Math.Max(0, fromDate.Year - birth.Year - 1);
        // The scan begins one birthday before fromDate's year to seed lastEssence and ends one
        // after toDate's year, floored at age 0; birth 1990-06-15 with a 2025 window scans ages 34
        // to 36, where age 34 (2024-06-15) only seeds the comparison.
        var essenceEndAge = System.Math.Max(essenceStartAge, toDate.Year - birth.Year + 1);
        EssenceYear? lastEssence = null;
        for (var age = essenceStartAge; age <= essenceEndAge; age++)
        {
            var essence = EssenceTransitCalculator.ForAge(chart, age);
            var date = birth.AddYears(age);
            if (date > fromDate && date <= toDate && lastEssence is not null
                && lastEssence.Essence.Value != essence.Essence.Value)
            {
                events.Add(new NumerologyChangeEvent(date, "エッセンス",
                    $"エッセンスが{essence.Essence.Label}へ切り替わり",
                    $"{age}歳・トランジット {essence.TransitLabel}・" +
                    NumberCatalog.Theme(essence.Essence.Value)));
            }
            lastEssence = essence;
        }

        // 世界数（UY）：毎年1月1日に変わる。
        for (var year = fromDate.Year; year <= toDate.Year + 1; year++)
        {
            var date = new System.DateOnly(year, 1, 1);
            if (date > fromDate && date <= toDate)
            {
                // The universal year is computed only for 1 January dates that pass the filter,
                // using the chart's profile.
                var uy = UniversalNumberCalculator.For(date, chart.Profile).UniversalYear;
                events.Add(new NumerologyChangeEvent(date, "世界数",
                    $"世界年（UY）が{uy.Label}へ切り替わり",
                    NumberCatalog.Theme(uy.Value)));
            }
        }

        // OrderBy is stable, so events with the same date and category keep their insertion order.
        return events
            .OrderBy(e => e.Date)
            .ThenBy(e => CategoryOrder(e.Category))
            .ToList();
    }

    /// <summary>
    /// Unknown categories rank 9 and sort after the six known ones on the same date.
    /// </summary>
    private static int CategoryOrder(string category) => category switch
    {
        "パーソナルイヤー" => 0,
        "パーソナルマンス" => 1,
        "ピナクル" => 2,
        "チャレンジ" => 3,
        "エッセンス" => 4,
        "世界数" => 5,
        _ => 9,
    };
}
