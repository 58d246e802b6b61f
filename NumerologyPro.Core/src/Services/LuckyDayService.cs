/*
 * Rates each day of a month for one chart: it asks the engine for that day's personal day and
 * turns the result into a mark and an advice note. FindPersonalDays runs this monthly pass over
 * several months and keeps only the days whose personal day equals a chosen number. The engine is
 * called once for every day scanned.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

/// <summary>日ごとの個人日と運勢マーク（◎ ○ △ ☆）。</summary>
public sealed record LuckyDay(
    DateOnly Date,
    string PersonalDayLabel,
    int PersonalDayValue,
    string Keyword,
    string Mark,       // ◎ ○ △ ☆
    string Note,
    bool IsMasterDay);

public static class LuckyDayCalculator
{
    public static IReadOnlyList<LuckyDay> ForMonth(
        INumerologyCalculationEngine engine,
        NumerologyChart chart,
        int year,
        int month)
    {
        // The life path is reduced once, before the loop, so each day's reduced personal day can
        // be compared with it as a single digit.
        var lifePathReduced = NumberReducer.ReduceToSingleDigit(chart.LifePath.Value);
        var result = new List<LuckyDay>();

        var daysInMonth = DateTime.DaysInMonth(year, month);
        for (int d = 1; d <= daysInMonth; d++)
        {
            var date = new DateOnly(year, month, d);
            var snap = engine.Compute(chart.Input, chart.Profile, date);
            var pd = snap.PersonalDay;
            var reduced = NumberReducer.ReduceToSingleDigit(pd.Value);

            string mark;
            string note;

            // The branch order sets priority. A master day gets ☆ before any other test. A day
            // that matches the life path gets ◎ with the resonance note, even when its number
            // would otherwise give ○ or △. For example, if the life path reduces to 4, a day that
            // reduces to 4 is ◎, not △.
            if (pd.IsMaster)
            {
                mark = "☆";
                note = $"マスターナンバーの日（{pd.Value}）。直感が冴える特別日";
            }
            else if (reduced == lifePathReduced)
            {
                mark = "◎";
                note = $"ライフパス（{lifePathReduced}）と共鳴する日。自分らしく動ける";
            }
            else if (reduced is 1 or 5 or 8)
            {
                mark = "◎";
                note = reduced switch
                {
                    1 => "始まりの日。新規スタート・決断に向く",
                    5 => "変化の日。行動範囲を広げるのに向く",
                    _ => "成果の日。商談・実務の詰めに向く",
                };
            }
            else if (reduced is 2 or 3 or 6)
            {
                mark = "○";
                note = reduced switch
                {
                    2 => "調整の日。相談・協力ごとに向く",
                    3 => "発信の日。企画・発表・交流に向く",
                    _ => "調和の日。家族・身近な人との時間に向く",
                };
            }
            else
            {
                mark = "△";
                note = reduced switch
                {
                    4 => "整える日。準備・点検・基盤づくり向き",
                    7 => "内省の日。学び・ひとり時間向き",
                    _ => "締めくくりの日。整理・手放し向き",
                };
            }

            result.Add(new LuckyDay(
                date,
                pd.Label,
                pd.Value,
                NumberCatalog.Theme(pd.Value),
                mark,
                note,
                pd.IsMaster));
        }

        return result;
    }

    /// <summary>指定日以降の最大24か月分から、その数字の個人日が出る日を探す。</summary>
    public static IReadOnlyList<LuckyDay> FindPersonalDays(
        INumerologyCalculationEngine engine,
        NumerologyChart chart,
        int targetNumber,
        DateOnly from,
        int monthsAhead)
    {
        var hits = new List<LuckyDay>();
        // Starts from the first of the month so that AddMonths steps whole months. Days of that
        // first month that fall before from are skipped below.
        var cursor = new DateOnly(from.Year, from.Month, 1);

        // The month count is clamped to 1–24, so zero or a negative count still scans one month.
        for (int m = 0; m < Math.Clamp(monthsAhead, 1, 24); m++)
        {
            var monthStart = cursor.AddMonths(m);
            foreach (var day in ForMonth(engine, chart, monthStart.Year, monthStart.Month))
            {
                if (day.Date < from)
                    continue;
                // Compares the raw value, so a target of 11 finds only master days valued 11, not
                // days that reduce to 2.
                if (day.PersonalDayValue == targetNumber)
                    hits.Add(day);
            }
        }

        return hits;
    }
}
