/*
 * Scores each candidate string as a name. It trims the string, strips it to letters, gives every
 * letter a value and a vowel flag under the chosen ruleset, and reduces the sums of all letters,
 * vowels and consonants. The expression number is then checked against an optional wanted number
 * and an optional owner life path. A business or personal comment is attached, and the results
 * come back ranked. The same ruleset flows into every lookup and reduction, so one call scores all
 * candidates under one set of rules.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

/// <summary>
/// 名前文字列を直接分解して、表現数・魂の数・性格の数の候補を作る。
/// 候補が自分の名前そのものである必要はなく、商品名・店舗名・ハンドルネームにも使える。
/// </summary>
public static class NamingAnalyzer
{
    /// <summary>
    /// Null or blank entries, and entries with no letters left after cleaning, are dropped
    /// silently, so the result can be shorter than the input or empty.
    /// </summary>
    public static IReadOnlyList<NamingCandidate> Evaluate(
        IEnumerable<string> candidates, CalculationProfile ruleset, int? targetNumber, int? ownerLifePath, bool businessMode)
    {
        var results = new List<NamingCandidate>();

        foreach (var raw in candidates)
        {
            var display = (raw ?? string.Empty).Trim();
            if (display.Length == 0) continue;

            var cleaned = LetterValueTable.CleanLetters(display);
            if (cleaned.Length == 0) continue;

            var letters = BuildLetters(cleaned, ruleset);
            var expression = NumberReducer.Reduce(letters.Sum(l => l.Value), ruleset);                 // 表現数＝全文字の和
            var soul       = NumberReducer.Reduce(letters.Where(l => l.IsVowel).Sum(l => l.Value), ruleset);   // 魂の数＝母音の和
            var personality = NumberReducer.Reduce(letters.Where(l => !l.IsVowel).Sum(l => l.Value), ruleset); // 性格の数＝子音の和

            var expressionReduced = NumberReducer.ReduceToSingleDigit(expression.Value);
            // A target matches when the expression equals it exactly or both give the same
            // ReduceToSingleDigit result; a null target always makes this false.
            var matchesTarget = targetNumber is int t
                && (expression.Value == t || expressionReduced == NumberReducer.ReduceToSingleDigit(t));
            // Harmony holds for equal reduced numbers, for distinct numbers in one concord group,
            // or for a pair summing to 10, e.g. a reduced 3 with a life path of 7 (3+7=10).
            var harmonizes = ownerLifePath is int lp
                && (expressionReduced == NumberReducer.ReduceToSingleDigit(lp)
                    || SameConcord(expressionReduced, NumberReducer.ReduceToSingleDigit(lp))
                    || expressionReduced + NumberReducer.ReduceToSingleDigit(lp) == 10);

            // BusinessComment gets the unreduced expression value, so anything outside 1–9, 11, 22
            // and 33 gets its recalculation message.
            var comment = businessMode
                ? BusinessComment(expression.Value)
                : PersonalComment(expression.Value, matchesTarget, harmonizes, ownerLifePath);

            results.Add(new NamingCandidate(display, cleaned, expression, soul, personality, matchesTarget, harmonizes, comment));
        }

        // 狙った数との一致、本人のライフパスとの調和、表現数の順に並べ、一致候補を埋もれさせない。
        return results
            .OrderByDescending(r => r.MatchesTarget)
            .ThenByDescending(r => r.HarmonizesWithOwner)
            .ThenBy(r => r.Expression.Value)
            .ToList();
    }

    // 同じグループ（1・5・7／2・4・8／3・6・9）に属する異なる数を調和関係とみなす簡易判定。
    private static readonly int[][] Concords = { new[] { 1, 5, 7 }, new[] { 2, 4, 8 }, new[] { 3, 6, 9 } };

    /// <summary>
    /// Equal numbers are excluded here because Evaluate tests equality on its own; e.g. 1 and 5
    /// share a group, while 4 and 6 do not.
    /// </summary>
    private static bool SameConcord(int a, int b) =>
        a != b && Concords.Any(g => g.Contains(a) && g.Contains(b));

    private static List<LetterValue> BuildLetters(string cleaned, CalculationProfile ruleset)
    {
        var list = new List<LetterValue>(cleaned.Length);
        for (var i = 0; i < cleaned.Length; i++)
        {
            var c = cleaned[i];
            // IsVowelAt receives the whole string and the index rather than the character alone,
            // so a letter's vowel flag can depend on its position under ruleset.YClassification.
            list.Add(new LetterValue(c, LetterValueTable.ValueOf(c, ruleset.LetterMap),
                LetterValueTable.IsVowelAt(cleaned, i, ruleset.YClassification)));
        }
        return list;
    }

    private static string PersonalComment(int value, bool matchesTarget, bool harmonizes, int? ownerLifePath)
    {
        var notes = new List<string>();
        if (matchesTarget) notes.Add("狙った数と一致");
        // A missed target adds no note, and the harmony note appears only when a life path was
        // given, so with neither the comment is just the theme.
        if (ownerLifePath is not null)
            notes.Add(harmonizes ? "本人のライフパスと調和" : "本人のライフパスとは異質（新しい個性を足す）");
        var theme = $"表現数{value}＝{NumberCatalog.Theme(value)}";
        return notes.Count > 0 ? theme + "／" + string.Join("／", notes) : theme;
    }

    /// <summary>ビジネス向けコメント。</summary>
    public static string BusinessComment(int number) => number switch
    {
        1 => "先頭・独立・ブランドの主張に強い数。新規事業・個人ブランド・代表性の打ち出しに向く。",
        2 => "協調・パートナーシップの数。仲介・BtoB・サポート・調整役の事業に向く。",
        3 => "発信・楽しさ・人気の数。飲食・エンタメ・SNS発信・クリエイティブに向く。",
        4 => "堅実・安定・信頼の数。製造・士業・インフラ・堅実さを訴える業種に向く。",
        5 => "変化・拡大・スピードの数。流通・旅行・IT・販促・フットワークの軽い事業に向く。",
        6 => "サービス・ケア・美の数。美容・医療・教育・接客・ホスピタリティに向く。",
        7 => "専門・技術・探求の数。研究・コンサル・職人・専門サービスに向く。",
        8 => "繁栄・財・経営力の数（東洋でも縁起が良いとされる）。商売・金融・不動産に向く。",
        9 => "理念・公共性・完成の数。福祉・国際・大型事業・理念先行のブランドに向く。",
        11 => "直感・先進・カリスマの数。クリエイティブ・スピリチュアル・先進ブランドに向く。",
        22 => "大規模構築の数。大型プロジェクト・組織・建設・長期事業に向く。",
        33 => "貢献・癒やし・教育の数。教育・福祉・ヒーリング系の事業に向く。",
        _ => "数の再計算が必要です。",
    };
}
