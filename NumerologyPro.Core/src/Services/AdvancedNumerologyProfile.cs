/*
 * Turns a NumerologyChart into an AdvancedNumerologyProfile through the single entry point
 * Compute. One array of counts of letter values 1–9 feeds both the inclusion table and the
 * subconscious-self count. The same letters are then sorted into four planes through a fixed
 * letter table. Bridge numbers come from the chart's reduced core numbers, and the balance number
 * comes from the initials of the romanized spelling. All helpers are static and share nothing but
 * the read-only plane table, so no call order is required.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

/// <summary>応用分析ブロック（包含表・潜在意識セルフ・4プレーン・ブリッジ数・要石／冠石／第一母音・バランス数）の束。</summary>
public sealed record AdvancedNumerologyProfile(
    IReadOnlyList<InclusionCell> Inclusion,
    double ExpectedPerNumber,
    int SubconsciousSelf,
    IReadOnlyList<PlaneCell> Planes,
    ExpressionPlane DominantPlane,
    IReadOnlyList<BridgeNumber> Bridges,
    SpecialLetter Cornerstone,
    SpecialLetter Capstone,
    SpecialLetter FirstVowel,
    int BalanceNumber);

/// <summary>
/// 計算ロジック仕様書 §8（4つの表現プレーン）・§14 の応用分析を計算する。
/// 対象：包含表（§2）／ミッシングナンバー・潜在意識セルフ（§5）／4プレーン（§8）／
/// ブリッジ数（§9）／要石・冠石・第一母音（§12.1）／バランス数（要件 §2.5）。
/// </summary>
public static class AdvancedNumerologyCalculator
{
    /// <summary>文字→プレーンの対応（要件 図4.5-02（英字版））。マッピングを固定表として保持する。</summary>
    private static readonly IReadOnlyDictionary<char, ExpressionPlane> PlaneOf = BuildPlaneMap();

    // 要件 §2.5：ローマ字表記の名前を区切り、各部分の頭文字の値を合計して還元する。
    private static int ComputeBalance(string spelling, LetterMapMode map)
    {
        // Hyphens, middle dots and ideographic spaces split parts too, so "Taro Yamada" and
        // "Taro-Yamada" both give "Taro" and "Yamada"; a null spelling yields no parts and
        // therefore a balance of 0.
        var parts = (spelling ?? string.Empty).Split(new[] { ' ', '\t', '\u3000', '-', '・' },
            StringSplitOptions.RemoveEmptyEntries);
        // Each part contributes only the value of its first letter after cleaning; parts that
        // clean to nothing are dropped rather than counted as zero.
        var initialValues = parts
            .Select(part => LetterValueTable.CleanLetters(part))
            .Where(p => p.Length > 0)
            .Select(p => LetterValueTable.ValueOf(p[0], map))
            .ToList();
        if (initialValues.Count == 0) return 0;
        return NumberReducer.ReduceToSingleDigit(initialValues.Sum());
    }

    public static AdvancedNumerologyProfile Compute(NumerologyChart chart)
    {
        var letters = chart.Letters;

        // 包含表（§2）
        var counts = new int[10];
        // Index 0 of counts stays unused; letter values outside 1–9 are skipped, so they affect
        // neither the counts nor the expected share.
        foreach (var l in letters.Where(l => l.Value is >= 1 and <= 9))
        {
            counts[l.Value]++;
        }
        var nonZero = counts.Skip(1).Sum();
        // The expected share assumes letters spread evenly over nine numbers, so 18 counted
        // letters give 2.0.
        var expected = nonZero / 9.0;
        var max = NumberCatalog.BaseNumbers.Max(n => counts[n]);
        var inclusion = NumberCatalog.BaseNumbers.Select(n =>
        {
            var count = counts[n];
            string judgement;
            string note = NumberCatalog.Theme(n);
            // Order matters: missing is tested first, then standout, then the ±0.5 band around the
            // expected share. With expected 2.0, a count of 3 that is the maximum is a standout
            // because 3 ≥ max(2, 3.0); otherwise it would be "many" since 3 > 2.5. Several numbers
            // tied at the maximum can all be standouts, and with no counted letters every cell is
            // missing.
            if (count == 0)
            {
                judgement = "欠落";
                note = "カルミックレッスン：" + NumberCatalog.Theme(n) + "の経験を積むテーマ";
            }
            else if (count == max && count >= Math.Max(2, expected * 1.5))
            {
                judgement = "突出";
                note = "ヒドゥンパッション：" + NumberCatalog.Theme(n) + "への強い情熱";
            }
            else if (count > expected + 0.5) judgement = "多い";
            else if (count < expected - 0.5) judgement = "少ない";
            else judgement = "標準";
            // Rounding to one decimal is only for the stored value; the judgements above use the
            // unrounded expected share.
            return new InclusionCell(n, count, Math.Round(expected, 1), judgement, note);
        }).ToList();

        // ミッシングナンバー／潜在意識セルフ（§5）
        var subconscious = NumberCatalog.BaseNumbers.Count(n => counts[n] > 0);

        // 4プレーン（§8）
        var planes = BuildPlanes(letters, chart.Profile.LetterMap);
        // A tie in letter count goes to the plane with the lower enum value, not to whichever
        // comes first in the list from BuildPlanes.
        var dominant = planes.OrderByDescending(p => p.LetterCount).ThenBy(p => (int)p.Plane).First().Plane;

        // ブリッジ数（§9）
        var lifePathR = NumberReducer.ReduceToSingleDigit(chart.LifePath.Value);
        var expressionR = NumberReducer.ReduceToSingleDigit(chart.Expression.Value);
        var soulUrgeR = NumberReducer.ReduceToSingleDigit(chart.SoulUrge.Value);
        var personalityR = NumberReducer.ReduceToSingleDigit(chart.Personality.Value);
        // Each bridge is the absolute gap between two reduced numbers, so pair order does not
        // matter: a life path of 7 and an expression of 3 give 4, as do 3 and 7.
        var bridges = new List<BridgeNumber>
        {
            new("ライフパス↔ディスティニー", Math.Abs(lifePathR - expressionR),
                "生き方（ライフパス）と社会での表現（ディスティニー）のギャップの埋め方"),
            new("ソウル↔パーソナリティ", Math.Abs(soulUrgeR - personalityR),
                "本音（ソウル）と外面（パーソナリティ）のギャップの埋め方"),
        };

        // 要石・冠石・第一母音（§12.1）
        var firstLetter = letters.Count > 0 ? letters[0].Letter : '—';
        // With no letters, both stones use the '—' placeholder, which MakeSpecialLetter looks up
        // like any other character.
        var lastLetter = letters.Count > 0 ? letters[^1].Letter : '—';
        var firstVowelLetter = letters.FirstOrDefault(l => l.IsVowel);
        var cornerstone = MakeSpecialLetter("要石", firstLetter, chart.Profile.LetterMap);
        var capstone = MakeSpecialLetter("冠石", lastLetter, chart.Profile.LetterMap);
        // A chart without vowels gets a fixed entry with value 0 instead of a table lookup.
        var firstVowel = firstVowelLetter is null
            ? new SpecialLetter("第一母音", '—', 0, "母音がありません")
            : MakeSpecialLetter("第一母音", firstVowelLetter.Letter, chart.Profile.LetterMap);

        // バランス数（要件 §2.5 ローマ字表記の各部分の頭文字の合計を単数還元）
        var balance = ComputeBalance(chart.Input.RomanSpelling, chart.Profile.LetterMap);

        return new AdvancedNumerologyProfile(
            inclusion, Math.Round(expected, 1), subconscious, planes, dominant, bridges, cornerstone, capstone, firstVowel, balance);
    }

    private static List<PlaneCell> BuildPlanes(IReadOnlyList<LetterValue> letters, LetterMapMode map)
    {
        var buckets = new Dictionary<ExpressionPlane, (int Count, int ValueSum, List<char> Letters)>();
        // Seeding every enum member means later reads never miss a key, and a plane with no
        // letters reports count 0.
        foreach (ExpressionPlane plane in Enum.GetValues<ExpressionPlane>())
        {
            buckets[plane] = (0, 0, new List<char>());
        }
        foreach (var l in letters)
        {
            // The plane table holds only uppercase A–Z, so the lookup uppercases, but the letter
            // as written is what gets stored; characters outside A–Z join no plane.
            if (PlaneOf.TryGetValue(char.ToUpperInvariant(l.Letter), out var plane))
            {
                var b = buckets[plane];
                b.Count++;
                b.ValueSum += l.Value;
                b.Letters.Add(l.Letter);
                // Tuples are copied out of the dictionary, so without this write-back the count
                // and sum changes would be lost.
                buckets[plane] = b;
            }
        }
        // 仕様書 §8 3.：値の合計を単数還元する
        PlaneCell MakePlane(ExpressionPlane plane, string label, (int Count, int ValueSum, List<char> Letters) data) =>
            new(plane, label, data.Count, NumberReducer.ReduceToSingleDigit(data.ValueSum), new string(data.Letters.ToArray()));

        // The order is always Physical, Mental, Emotional, Intuitive, whatever the counts.
        return new List<PlaneCell>
        {
            MakePlane(ExpressionPlane.Physical, "身体（現実・行動）", buckets[ExpressionPlane.Physical]),
            MakePlane(ExpressionPlane.Mental, "精神（思考・論理）", buckets[ExpressionPlane.Mental]),
            MakePlane(ExpressionPlane.Emotional, "感情（情緒・共感）", buckets[ExpressionPlane.Emotional]),
            MakePlane(ExpressionPlane.Intuitive, "直感（ひらめき）", buckets[ExpressionPlane.Intuitive]),
        };
    }

    private static SpecialLetter MakeSpecialLetter(string role, char letter, LetterMapMode map)
    {
        var value = LetterValueTable.ValueOf(letter, map);
        // Any value outside 1–9 gets a fixed out-of-range theme instead of a catalog lookup.
        var theme = value is >= 1 and <= 9 ? NumberCatalog.Theme(value) : "対応表の範囲外";
        // The stored letter is uppercased even when the chart holds it in lowercase.
        return new SpecialLetter(role, char.ToUpperInvariant(letter), value, theme);
    }

    private static Dictionary<char, ExpressionPlane> BuildPlaneMap()
    {
        var map = new Dictionary<char, ExpressionPlane>();
        void Assign(ExpressionPlane plane, string letters)
        {
            foreach (var c in letters) map[c] = plane;
        }
        // 要件 図4.5-02（英字版）
        Assign(ExpressionPlane.Physical, "EWDOSM");
        Assign(ExpressionPlane.Mental, "AHJNPGL");
        Assign(ExpressionPlane.Emotional, "IRBTXZ");
        Assign(ExpressionPlane.Intuitive, "CFKQUVY");
        return map;
    }
}
