/*
 * Splits a reading into headed sections and drops those with blank bodies. It then files each
 * section into the four chapters, in fixed order, by keyword search on its heading. Each chapter
 * gets a minute budget for the course length, and each section gets its body's first sentence as
 * its key point.
 */
namespace NumerologyPro.Application.Readings;

public enum ScriptChapterKind
{
    CoreTraits,
    CycleFlow,
    ThemeDeepDive,
    Summary
}

public sealed record ScriptSection(string Heading, string Body, string KeyPoint);

public sealed record ScriptChapter(ScriptChapterKind Kind, string Label, int MinutesBudget, IReadOnlyList<ScriptSection> Sections);

/// <summary>
/// 本文セクションを、発表者用台本に使う各パートへ分配する（立ち位置設計§4.8）。
/// 本文の「【見出し】」を、見出し文言で章（コアトレイト／周期の流れ／
/// テーマ深掘り／まとめ）に振り分ける。台本は章ごとの要点と
/// 話す時間を持つ発表者用の返却物。
/// </summary>
public static class PresentationScriptBuilder
{
    // 各章が拾う本文セクションの見出しキーワード（コアナンバー→総合所見・コア各数・
    // マスター/カルミック、周期の流れ→ピナクル/チャレンジ/パーソナルイヤー、テーマ深掘り→深掘り、
    // まとめ→開運の指針/むすび）。
    private static readonly (ScriptChapterKind Kind, string Label, string[] Keywords)[] Chapters =
    {
        (ScriptChapterKind.CoreTraits, "コアナンバー", new[] { "総合所見", "計算の根拠", "ライフパス", "ディスティニー", "ソウル", "パーソナリティ", "バースデー", "マチュリティ", "マスターナンバー・カルミックデット", "ヒドゥンパッション・カルミックレッスン" }),
        (ScriptChapterKind.CycleFlow, "周期の流れ", new[] { "ピナクル", "チャレンジ", "パーソナルイヤー" }),
        (ScriptChapterKind.ThemeDeepDive, "テーマ深掘り", new[] { "深掘り" }),
        (ScriptChapterKind.Summary, "まとめ", new[] { "開運の指針", "むすび" })
    };

    /// <summary>
    /// Minutes per chapter, keyed by course length; each row sums to its key, 8+7+10+5=30 and
    /// 15+15+20+10=60.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<ScriptChapterKind, int>> MinuteBudgets = new()
    {
        [30] = new()
        {
            [ScriptChapterKind.CoreTraits] = 8, [ScriptChapterKind.CycleFlow] = 7, [ScriptChapterKind.ThemeDeepDive] = 10, [ScriptChapterKind.Summary] = 5
        },
        [60] = new()
        {
            [ScriptChapterKind.CoreTraits] = 15, [ScriptChapterKind.CycleFlow] = 15, [ScriptChapterKind.ThemeDeepDive] = 20, [ScriptChapterKind.Summary] = 10
        }
    };

    /// <summary>
    /// Built from the budget table's keys, so it reads [30, 60] and grows with any new row.
    /// </summary>
    public static IReadOnlyList<int> AvailableCourseMinutes { get; } =
        [.. MinuteBudgets.Keys.OrderBy(m => m)];

    public static IReadOnlyList<ScriptChapter> Build(string readingText, int courseMinutes)
    {
        var sections = ReadingTextSections.Split(readingText).Where(s => !string.IsNullOrWhiteSpace(s.Body)).ToList();
        // An unlisted length such as 45 falls back to the 60-minute budgets.
        var budgets = MinuteBudgets.TryGetValue(courseMinutes, out var b) ? b : MinuteBudgets[60];

        var chapters = new List<ScriptChapter>(Chapters.Length);
        foreach (var (kind, label, keywords) in Chapters)
        {
            // Ordinal substring match: unmatched headings are dropped, a heading matching two
            // chapters appears in both, and order follows the text.
            var chapterSections = sections
                .Where(s => keywords.Any(k => s.Heading.Contains(k, StringComparison.Ordinal)))
                .Select(s => new ScriptSection(s.Heading, s.Body, FirstSentence(s.Body)))
                .ToList();
            // A kind missing from the budget row gets 0 minutes.
            chapters.Add(new ScriptChapter(kind, label, budgets.GetValueOrDefault(kind), chapterSections));
        }

        return chapters;
    }

    private static string FirstSentence(string body)
    {
        // Cuts after the first 。 or line break and keeps that character, so "数字は7。内省の年。" gives
        // "数字は7。"; with no match, or a match at index 0, the whole body is returned.
        var end = body.IndexOfAny(new[] { '。', '\n' });
        return end > 0 ? body[..(end + 1)] : body;
    }
}
