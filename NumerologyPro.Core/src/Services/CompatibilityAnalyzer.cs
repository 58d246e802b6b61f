/*
 * Scores how well two numerology charts match. It starts at 50, adds or subtracts points for how
 * their reduced core numbers relate, and records a Japanese finding for each rule that fires. The
 * clamped total then sets four theme scores and a summary built from the first finding. The group
 * analyzer runs the same pair scoring for every unordered pair of members, then reports their
 * average and the strongest pair.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

public sealed record CompatibilityResult(
    string NameA,
    string NameB,
    int TotalScore,
    string Summary,
    IReadOnlyList<CompatibilityTheme> Themes,
    IReadOnlyList<string> Findings);

/// <summary>
/// 2名の相性を、コアナンバーの「お互いの一致度（ハーモニー）」で採点する。<para/>
/// 判定軸は2系統:
/// ①生年月日系（ライフパス・バースデー）= 変えられない土台の相性。
/// ②数秘用つづり系（ディスティニー・ソウルナンバー・パーソナリティ）= 双方のつづりが登録されている場合のみ判定する。
/// いずれも「一致度」であり、高いほど良い。<para/>
/// 仲間グループ（1・5・7 / 2・4・8 / 3・6・9）や、足して10になる
/// 「補完ペア」（1×9・2×8・3×7・4×6）も相性の一致として扱う。
/// </summary>
public static class CompatibilityAnalyzer
{
    /// <summary>
    /// SameConcord needs two different digits in one group, so equal digits are handled only by the
    /// equality branches.
    /// </summary>
    private static readonly int[][] Concords =
    [
        [1, 5, 7],
        [2, 4, 8],
        [3, 6, 9],
    ];

    private static int Digit(CoreNumber number) => NumberReducer.ReduceToSingleDigit(number.Value);

    private static bool SameConcord(int a, int b) => a != b && Concords.Any(group => group.Contains(a) && group.Contains(b));

    /// <summary>相性を計算する。</summary>
    public static CompatibilityResult Analyze(NumerologyChart a, NumerologyChart b)
    {
        var findings = new List<string>();
        var score = 50;

        // ① 生年月日系（ライフパス）
        var lifeA = Digit(a.LifePath);
        var lifeB = Digit(b.LifePath);
        // Branch order matters: 2 and 8 sum to 10 but share a concord group, so they get +12 and
        // never reach the complement branch, while 4 and 6 do reach it for +10. Exactly one branch
        // always runs, so findings is never empty.
        if (lifeA == lifeB)
        {
            score += 18;
            findings.Add($"ライフパスが同じ数（{a.LifePath.Value}と{b.LifePath.Value}）。人生の歩き方が共鳴し、深く理解し合える");
        }
        else if (SameConcord(lifeA, lifeB))
        {
            score += 12;
            findings.Add($"ライフパスが同じ仲間グループ（{lifeA}と{lifeB}）。価値観の土台が近く自然に馴染む");
        }
        else if (lifeA + lifeB == 10)
        {
            score += 10;
            findings.Add($"ライフパスが補完の組合せ（{lifeA}と{lifeB}）。足りない部分を補い合って引き合う");
        }
        else if ((lifeA + lifeB) % 2 == 0)
        {
            // Any remaining pair with an even sum, such as 1 and 3, gets +4, and an odd sum, such
            // as 2 and 5, costs 3.
            score += 4;
            findings.Add($"ライフパスが同じ気質系統（{lifeA}と{lifeB}）。歩調は合わせやすい");
        }
        else
        {
            score -= 3;
            findings.Add($"ライフパスのリズムが異なる（{lifeA}と{lifeB}）。違いを尊重する工夫で磨き合える");
        }

        // ② 数秘用つづり系（ディスティニー・ソウルナンバー・パーソナリティ）
        var hasLetters = a.Letters.Count > 0 && b.Letters.Count > 0;
        var expA = Digit(a.Expression);
        var expB = Digit(b.Expression);
        var soulA = Digit(a.SoulUrge);
        var soulB = Digit(b.SoulUrge);
        var persA = Digit(a.Personality);
        var persB = Digit(b.Personality);

        // Name-based numbers count only when both charts have letters. Otherwise a single note
        // takes the place of those findings, and the theme bonuses below are withheld.
        if (hasLetters)
        {
            if (expA == expB)
            {
                score += 8;
                findings.Add($"ディスティニーが同じ数（{expA}）。社会での目指す方向が重なる");
            }
            else if (SameConcord(expA, expB))
            {
                score += 5;
                findings.Add($"ディスティニーが同じ仲間グループ（{expA}と{expB}）。協働の相性が良い");
            }

            if (soulA == soulB)
            {
                score += 10;
                findings.Add($"ソウルナンバーが同じ数（{soulA}）。心の奥で求めるものが一致する");
            }
            else if (soulA + soulB == 10)
            {
                // Equal soul numbers are caught first, so 5 and 5 score +10, not the complement
                // +6.
                score += 6;
                findings.Add($"ソウルナンバーが補完の組合せ（{soulA}と{soulB}）。互いの本音に惹かれ合う");
            }

            if (persA == persB)
            {
                score += 6;
                findings.Add($"パーソナリティが同じ数（{persA}）。互いの第一印象や外面の雰囲気が似て馴染みやすい");
            }
            else if (SameConcord(persA, persB))
            {
                score += 4;
                findings.Add($"パーソナリティが同じ仲間グループ（{persA}と{persB}）。外に見せる雰囲気の系統が近く違和感が少ない");
            }
        }
        else
        {
            findings.Add("お相手の数秘用つづりが未登録のため、生年月日系の数（ライフパス・バースデー）のみで判定しています");
        }

        // ③ バースデーナンバー
        var birthdayA = Digit(a.Birthday);
        var birthdayB = Digit(b.Birthday);
        if (birthdayA == birthdayB)
        {
            score += 4;
            findings.Add($"バースデーナンバーが同じ数（{birthdayA}）。日常の習慣やペースが似る");
        }

        // Uses the master flag of the unreduced life paths, apart from the digit comparison above.
        if (a.LifePath.IsMaster && b.LifePath.IsMaster)
        {
            score += 5;
            findings.Add($"二人ともマスターナンバー（{a.LifePath.Value}と{b.LifePath.Value}）。理想を共有する特別な縁");
        }

        // Bonuses can pass the bounds, e.g. 50+18+8+10+6+4+5 = 101 is capped at 98.
        score = Math.Clamp(score, 5, 98);

        // Each theme adjusts the clamped total and is clamped again. Without letters, the love
        // theme equals the total and the work theme drops by 2.
        var themes = new List<CompatibilityTheme>
        {
            new("総合", score, score >= 70 ? "自然に寄り添える好相性" : score >= 50 ? "工夫次第で安定する相性" : "違いを尊重する努力が要る相性"),
            new("恋愛・結婚", Math.Clamp(score + (hasLetters && (soulA == soulB || soulA + soulB == 10) ? 5 : 0), 5, 98), "ソウルナンバー（内面の欲求）を重視した目安"),
            new("仕事・協力", Math.Clamp(score + (hasLetters && (expA == expB || SameConcord(expA, expB)) ? 5 : -2), 5, 98), "ディスティニー（社会での表現）を重視した目安"),
            new("家庭・生活", Math.Clamp(score + (birthdayA == birthdayB ? 5 : -2), 5, 98), "バースデー（日常のリズム）を重視した目安"),
        };

        // findings[0] is always the life-path finding.
        var summary = $"{a.Input.DisplayName} と {b.Input.DisplayName} の相性は {score} 点（コアナンバー比較の参考値）。" +
                      (findings.Count > 0 ? findings[0] + "。" : "");

        return new CompatibilityResult(a.Input.DisplayName, b.Input.DisplayName, score, summary, themes, findings);
    }
}

public sealed record GroupPair(string NameA, string NameB, int Score, string Label);

public sealed record GroupCompatibilityAnalysis(IReadOnlyList<GroupPair> Pairs, string Summary);

/// <summary>グループ相性: 選んだ複数人から、全2人の組合せの相性ペアを出す。</summary>
public static class GroupCompatibilityAnalyzer
{
    /// <summary>
    /// Labels come from the caller, not from the charts' display names, and pair order follows
    /// member order.
    /// </summary>
    public static GroupCompatibilityAnalysis Analyze(IReadOnlyList<(string Label, NumerologyChart Chart)> members)
    {
        var pairs = new List<GroupPair>();
        // Visits each unordered pair once: 4 members give 6 pairs, and fewer than 2 give none.
        for (var i = 0; i < members.Count; i++)
        {
            for (var j = i + 1; j < members.Count; j++)
            {
                var r = CompatibilityAnalyzer.Analyze(members[i].Chart, members[j].Chart);
                pairs.Add(new GroupPair(members[i].Label, members[j].Label, r.TotalScore, r.TotalScore >= 70 ? "好相性" : r.TotalScore >= 50 ? "標準" : "要工夫"));
            }
        }
        // The int cast truncates the mean, so 67.5 becomes 67.
        var avg = pairs.Count == 0 ? 0 : (int)pairs.Average(p => p.Score);
        // OrderByDescending is stable, so on a tie the earliest pair in member order wins.
        var best = pairs.OrderByDescending(p => p.Score).FirstOrDefault();
        var summary = pairs.Count == 0
            ? "メンバーを2名以上選んでください。"
            : $"{members.Count}名・{pairs.Count}組の平均 {avg} 点。" + (best is null ? "" : $"最も結びつきが強いのは {best.NameA}×{best.NameB}（{best.Score}点）。");
        return new GroupCompatibilityAnalysis(pairs, summary);
    }
}
