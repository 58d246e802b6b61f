/*
 * Builds a mail reading's body of about a chosen length from a delivered reading text. The
 * reading's 【見出し】 sections are taken in order of use for a mail: the overall finding first,
 * then the theme's deep dives, then the rest in text order (the disclaimer section is left to the
 * mail's own template). Sections are added whole while they fit under the upper bound; the first
 * that does not fit is cut after its last full sentence that does. Building stops once the target
 * is reached. Lengths count characters without line breaks, as a Japanese manuscript does; the
 * bounds are the target ±10 %.
 */
using System.Text;
using NumerologyPro.Application.Readings;

namespace NumerologyPro.Application.Operations;

/// <summary>メール鑑定の相談カテゴリ。ReadingTheme は鑑定文生成に渡すテーマ。</summary>
public sealed record MailCategory(string Id, string Label, string ReadingTheme);

/// <summary>できあがった本文と、その文字数・目標・許容幅・使った見出し。</summary>
public sealed record MailDraft(string Text, int CharCount, int TargetChars, int LowerBound, int UpperBound, IReadOnlyList<string> UsedHeadings);

public static class MailDraftBuilder
{
    public static IReadOnlyList<MailCategory> Categories { get; } =
    [
        new("general", "総合", "総合鑑定"),
        new("love", "恋愛", "恋愛"),
        new("marriage", "結婚", "結婚"),
        new("work", "仕事", "仕事"),
        new("career", "転職", "転職"),
        new("health", "健康", "健康"),
        new("money", "金運", "金運"),
    ];

    /// <summary>
    /// An id ("love"), a label ("恋愛") or a text containing a label ("恋愛運") picks its
    /// category; anything else, blank included, gives 総合.
    /// </summary>
    public static MailCategory ResolveCategoryFromLoose(string? text)
    {
        var t = (text ?? "").Trim();
        return Categories.FirstOrDefault(c => c.Id.Equals(t, StringComparison.OrdinalIgnoreCase))
            ?? Categories.FirstOrDefault(c => t.Length > 0 && t.Contains(c.Label, StringComparison.Ordinal))
            ?? Categories[0];
    }

    /// <exception cref="ArgumentException">categoryId names no category, or targetChars is not positive.</exception>
    public static MailDraft Build(string readingText, string categoryId, int targetChars)
    {
        var category = Categories.FirstOrDefault(c => c.Id == categoryId)
            ?? throw new ArgumentException($"不明なカテゴリです: {categoryId}", nameof(categoryId));
        if (targetChars <= 0) throw new ArgumentException("文字数は1以上で指定してください。", nameof(targetChars));
        var lower = targetChars * 9 / 10;
        var upper = targetChars * 11 / 10;

        var sections = ReadingTextSections.Split(readingText ?? "")
            .Where(s => s.Body.Length > 0 && !s.Heading.Contains("免責", StringComparison.Ordinal))
            .OrderBy(s => s.Heading.StartsWith("【総合所見", StringComparison.Ordinal) ? 0
                : s.Heading.Contains($"{category.Label}の深掘り", StringComparison.Ordinal) ? 1 : 2)
            .ToList();

        var sb = new StringBuilder();
        var used = new List<string>();
        foreach (var (heading, body) in sections)
        {
            var title = "■ " + heading.Trim('【', '】') + "\n";
            var block = title + body.Replace("\r\n", "\n") + "\n\n";
            var room = upper - Count(sb.ToString());
            if (Count(block) > room)
            {
                // Cut after the last 。 that still fits; a block with no whole sentence that fits is left out.
                var cut = block;
                while (cut.Length > title.Length && (Count(cut) > room || !cut.EndsWith('。')))
                {
                    var end = cut.LastIndexOf('。', cut.Length - 2);
                    cut = end < title.Length ? title : cut[..(end + 1)];
                }
                if (cut.Length > title.Length)
                {
                    sb.Append(cut).Append("\n\n");
                    used.Add(heading);
                }
                break;
            }
            sb.Append(block);
            used.Add(heading);
            if (Count(sb.ToString()) >= targetChars) break;
        }

        var text = sb.ToString().TrimEnd();
        return new MailDraft(text, Count(text), targetChars, lower, upper, used);
    }

    /// <summary>Characters without line breaks (a surrogate pair counts once).</summary>
    public static int Count(string text) => text.EnumerateRunes().Count(r => r.Value is not ('\n' or '\r'));
}
