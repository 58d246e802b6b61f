/*
 * Rates each day of a span for an event (opening a business, a contract, a marriage, a move …):
 * the person's personal day decides, and the day's universal number adds a push or a headwind.
 * The event text picks the numbers that suit it by keyword; text that names none of them takes a
 * general set. Master days reduce to their root and earn one point more. Days are ranked by score
 * (earlier first on a tie) and the top ones kept, each with a mark (◎ best, ○ suits, △ does not)
 * and its reason.
 */
namespace NumerologyPro.Core.Services;

/// <summary>目的別の候補日1件（日付・曜日・パーソナルデー・評価・おすすめ理由）。</summary>
public sealed record EventDateSuggestion(DateOnly Date, string WeekdayLabel, string PersonalDayLabel, string Mark, string Reason);

/// <summary>目的別の日取り（択日）。</summary>
public static class EventDateFinder
{
    /// <summary>Keywords of an event, then its best, suitable and unsuitable single-digit numbers.</summary>
    private static readonly (string[] Keys, int[] Best, int[] Good, int[] Poor)[] Rules =
    [
        (["開業", "独立", "起業", "新規", "スタート"], [1, 8], [3, 5], [7, 9]),
        (["契約", "成約", "商談"], [8, 4], [2, 6], [5, 7]),
        (["結婚", "入籍", "婚約"], [6, 2], [3, 4], [5, 7]),
        (["引越", "移転", "転居"], [4, 6], [3, 5], [7, 9]),
        (["リブランディング", "刷新", "改名"], [5, 1], [3, 9], [4, 7]),
        (["出版", "発表", "集客", "キャンペーン", "願掛け"], [3, 1], [5, 8], [4, 7]),
    ];

    private static readonly (string[] Keys, int[] Best, int[] Good, int[] Poor) General = ([], [1, 8], [3, 5, 6], [7, 9]);

    /// <summary>FromDate から days 日間を評価し、スコア上位 top 件を返す。</summary>
    public static IReadOnlyList<EventDateSuggestion> Suggest(
        INumerologyCalculationEngine engine, Domain.NumerologyChart chart, string eventType, DateOnly from, int days, int top)
    {
        var rule = Rules.FirstOrDefault(r => r.Keys.Any(k => (eventType ?? "").Contains(k, StringComparison.Ordinal)));
        if (rule.Keys is null) rule = General;

        int Points(int n) => rule.Best.Contains(n) ? 3 : rule.Good.Contains(n) ? 1 : rule.Poor.Contains(n) ? -2 : 0;

        var rated = new List<(int Score, EventDateSuggestion Day)>();
        for (var i = 0; i < days; i++)
        {
            var date = from.AddDays(i);
            var pd = engine.Compute(chart.Input, chart.Profile, date).PersonalDay;
            var ud = UniversalNumberCalculator.For(date, chart.Profile).UniversalDay;
            var own = Points(NumberReducer.ReduceToSingleDigit(pd.Value));
            var world = Math.Sign(Points(NumberReducer.ReduceToSingleDigit(ud.Value)));
            var score = own + world + (pd.IsMaster ? 1 : 0);

            var reason = $"パーソナルデー{pd.Label}（{NumberCatalog.Theme(pd.Value)}）は「{eventType}」に"
                + (own == 3 ? "最も向く数" : own == 1 ? "向く数" : own < 0 ? "不向きな数" : "中立の数")
                + (world > 0 ? $"。世界日{ud.Label}が後押し" : world < 0 ? $"。世界日{ud.Label}はやや逆風" : "")
                + (pd.IsMaster ? "。マスターナンバーの特別日" : "");
            var mark = score >= 3 ? "◎" : score >= 1 ? "○" : "△";
            rated.Add((score, new EventDateSuggestion(date, "日月火水木金土"[(int)date.DayOfWeek] + "曜", pd.Label, mark, reason)));
        }

        return rated.OrderByDescending(r => r.Score).ThenBy(r => r.Day.Date).Take(top).Select(r => r.Day).ToList();
    }
}
