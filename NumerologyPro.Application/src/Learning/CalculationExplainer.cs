/*
 * Turns an already computed NumerologyChart into seven numbered explanation steps in a fixed
 * order: letter values, life path, name numbers, master and karmic-debt checks, personal year, and
 * digit distribution. Each Build method only reads values from the chart and formats text. Shared
 * helpers render digit sums, letter terms and reduction chains. ToGroundingText flattens the same
 * steps into one plain-text block.
 */
using System.Text;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Application.Learning;

/// <summary>計算過程の一手順（数値がどう導かれたか）。</summary>
public sealed record ExplanationStep(int Index, string Title, string Rule, string Derivation, string Result);

/// <summary>
/// 本アプリが算出した結果から「計算の過程」を組み立てる。
/// 計算そのものは行わず、算出済みの値を導出過程の文章に変換するだけ。
/// </summary>
public static class CalculationExplainer
{
    /// <summary>
    /// The step numbers 1 to 7 are passed in by hand, so reordering this list means renumbering the
    /// calls with it.
    /// </summary>
    public static IReadOnlyList<ExplanationStep> Explain(NumerologyChart chart)
    {
        ArgumentNullException.ThrowIfNull(chart);
        return
        [
            BuildLetterStep(chart, 1),
            BuildLifePathStep(chart, 2),
            BuildExpressionStep(chart, 3),
            BuildSoulPersonalityStep(chart, 4),
            BuildMasterDebtStep(chart, 5),
            BuildPersonalYearStep(chart, 6),
            BuildDistributionStep(chart, 7),
        ];
    }

    /// <summary>
    /// Each step becomes a bracketed header line, its derivation and an arrow line with its result;
    /// the Rule text is not included, and TrimEnd drops the last newline.
    /// </summary>
    public static string ToGroundingText(NumerologyChart chart)
    {
        var sb = new StringBuilder();
        foreach (var step in Explain(chart))
        {
            sb.AppendLine($"[手順{step.Index}: {step.Title}]");
            sb.AppendLine(step.Derivation);
            sb.AppendLine($"→ {step.Result}");
        }
        return sb.ToString().TrimEnd();
    }

    private static ExplanationStep BuildLetterStep(NumerologyChart chart, int index)
    {
        var body = new StringBuilder();
        body.AppendLine($"・つづり：{chart.NormalizedSpelling}（{chart.Letters.Count}文字）");
        body.AppendLine("・各文字の数値（母＝母音／子＝子音）：");
        body.AppendLine("　" + string.Join("　", chart.Letters.Select(l => $"{l.Letter}={l.Value}{(l.IsVowel ? "(母)" : "(子)")}")));
        // These sums are computed from the letters for display only; because letters are split on
        // IsVowel, vowelSum plus consonantSum always equals total.
        var vowelSum = chart.Letters.Where(l => l.IsVowel).Sum(l => l.Value);
        var consonantSum = chart.Letters.Where(l => !l.IsVowel).Sum(l => l.Value);
        var total = chart.Letters.Sum(l => l.Value);

        // Every LetterMap value other than Chaldean gets the Pythagorean rule text.
        var rule = chart.Profile.LetterMap == LetterMapMode.Chaldean
            ? "カルデア式の対応表（1〜8のみ・9は割り当てない）で各文字を数値に変換します。母音はソウル、子音はパーソナリティに使います（参考値）。"
            : "ピタゴラス式は『アルファベット順を9で割った余り＋1』で数値化します（A=1〜I=9／J=1〜R=9／S=1〜Z=8）。母音(A・E・I・O・U)はソウル、子音はパーソナリティに使い、Yは標準では常に子音として扱います（流派で変更可）。";

        return new ExplanationStep(index, "文字を数字に変換する", rule, body.ToString().TrimEnd(), $"全文字合計 {total}・母音合計 {vowelSum}・子音合計 {consonantSum} が、以降の名前系ナンバーの素になります。");
    }

    private static ExplanationStep BuildLifePathStep(NumerologyChart chart, int index)
    {
        var d = chart.Input.BirthDate;
        string derivation, rule;
        if (chart.Profile.LifePath == LifePathMethod.DigitSumAll)
        {
            // The year is padded to four digits and the month and day to two, so every digit of
            // yyyymmdd is listed; for example, 1990-03-07 shows 1+9+9+0, 0+3 and 0+7. The total
            // shown comes from chart.LifePath's own chain, not from adding these digits here.
            derivation = $"・{DigitsPlus(d.Year.ToString("0000"))}（年）＋ {DigitsPlus(d.Month.ToString("00"))}（月）＋ {DigitsPlus(d.Day.ToString("00"))}（日）" +
                         $"＝ {ReduceText(chart.LifePath)}";
            rule = "ライフパスは生年月日 yyyymmdd の全桁を一度に足し、1桁（または11・22・33）まで還元します（標準・既存Excel版と同一）。";
        }
        else
        {
            // Any other LifePathMethod shows only the final reduction chain, without the per-part
            // digits.
            derivation = "・年・月・日をそれぞれ還元してから合算 ＝ " + ReduceText(chart.LifePath);
            rule = "この流派では、年・月・日をそれぞれ先に還元してから合計し、再び還元してライフパスを出します。";
        }

        return new ExplanationStep(index, "ライフパスを出す", rule, derivation, $"ライフパスは {chart.LifePath.LabelWithDebt}（人生の幹）です。");
    }

    private static ExplanationStep BuildExpressionStep(NumerologyChart chart, int index)
    {
        var terms = LetterTerms(chart.Letters);
        return new ExplanationStep(index, "ディスティニー（表現数）を出す", "名前の全文字の数値を合計し、還元します。社会の中での表れ方を示します。",
            "・" + terms + " ＝ " + ReduceText(chart.Expression), $"ディスティニーは {chart.Expression.LabelWithDebt} です。");
    }

    private static ExplanationStep BuildSoulPersonalityStep(NumerologyChart chart, int index)
    {
        var vowels = chart.Letters.Where(l => l.IsVowel).ToList();
        var consonants = chart.Letters.Where(l => !l.IsVowel).ToList();

        var body = new StringBuilder();
        body.AppendLine($"・ソウル（母音）：{LetterTerms(vowels)} ＝ {ReduceText(chart.SoulUrge)}");
        body.AppendLine($"・パーソナリティ（子音）：{LetterTerms(consonants)} ＝ {ReduceText(chart.Personality)}");

        return new ExplanationStep(index, "ソウルとパーソナリティを出す", "ソウルは母音だけ、パーソナリティは子音だけの合計を還元します。ソウルは心の奥の欲求、パーソナリティは外から見える印象を示します。",
            body.ToString().TrimEnd(), $"ソウルは {chart.SoulUrge.LabelWithDebt}、パーソナリティは {chart.Personality.LabelWithDebt} です。");
    }

    private static ExplanationStep BuildMasterDebtStep(NumerologyChart chart, int index)
    {
        // Only these six numbers are checked for master values; PersonalYear is not included.
        var masters = (new (string Label, CoreNumber Number)[]
        {
            ("ライフパス", chart.LifePath),
            ("ディスティニー", chart.Expression),
            ("ソウル", chart.SoulUrge),
            ("パーソナリティ", chart.Personality),
            ("バースデー", chart.Birthday),
            ("マチュリティ", chart.Maturity),
        })
        .Where(x => x.Number.IsMaster)
        .ToList();

        var body = new StringBuilder();
        body.AppendLine(masters.Count == 0
            ? "・マスターナンバー（11・22・33）：今回は該当なし。"
            : "・マスターナンバー：" + string.Join("／", masters.Select(m => $"{m.Label}={m.Number.Value}")));

        body.AppendLine(chart.KarmicDebts.Count == 0
            ? "・カルミックデット（13・14・16・19）：今回は該当なし。"
            : "・カルミックデット：" + string.Join("／", chart.KarmicDebts.Select(k => $"{k.Source}に{k.Debt}")));

        return new ExplanationStep(index, "マスターナンバーとカルミックデットの判定", "還元の途中で 11・22・33 になったら、それ以上は還元せず保持します（マスターナンバー）。" +
            "還元過程に 13・14・16・19 が現れた場合はカルミックデットとして記録します（いずれも流派で扱いが異なる参考値）。",
            body.ToString().TrimEnd(), (masters.Count == 0 && chart.KarmicDebts.Count == 0) ? "今回はマスターナンバー・カルミックデットともにありません。" : "上記のとおり保持・記録されました。");
    }

    private static ExplanationStep BuildPersonalYearStep(NumerologyChart chart, int index)
    {
        var d = chart.Input.BirthDate;
        var year = chart.ReferenceDate.Year;
        // Unlike the life-path step, month and day are not padded, so March 7 shows as 3 and 7
        // rather than 0+3 and 0+7. The year is taken from ReferenceDate, not from the birth date.
        var derivation = $"・{DigitsPlus(d.Month.ToString())}（生月）＋ {DigitsPlus(d.Day.ToString())}（生日）＋ {DigitsPlus(year.ToString())}（対象年）" +
                         $"＝ {ReduceText(chart.PersonalYear)}";
        return new ExplanationStep(index, "パーソナルイヤー（今年の運気）を出す",
            "パーソナルイヤーは『生まれ月＋生まれ日＋対象年』の各桁を合計して還元します（暦年1〜12月を1サイクルとする通俗規約・参考値）。",
            derivation, $"{year}年のパーソナルイヤーは {chart.PersonalYear.Label} です。");
    }

    private static ExplanationStep BuildDistributionStep(NumerologyChart chart, int index)
    {
        // Size 10 lets a digit index the array directly; slot 0 stays unused, and the filter below
        // drops values outside 1 to 9 before indexing, so no index can go out of range.
        var counts = new int[10];
        foreach (var letter in chart.Letters.Where(l => l.Value is >= 1 and <= 9))
        {
            counts[letter.Value]++;
        }

        var body = new StringBuilder();
        body.AppendLine("・名前に現れる各数字の回数：");
        body.AppendLine("　" + string.Join("　", Enumerable.Range(1, 9).Select(n => $"{n}:{counts[n]}")));
        // The counts above are recounted here for display, while HiddenPassions and KarmicLessons
        // are taken as already computed on the chart.
        body.AppendLine(chart.HiddenPassions.Count == 0
            ? "・最多の数（ヒドゥンパッション）：—"
            : "・最多の数（ヒドゥンパッション）：" + string.Join("・", chart.HiddenPassions));
        body.AppendLine(chart.KarmicLessons.Count == 0
            ? "・現れない数（カルミックレッスン）：なし（全数バランス型）"
            : "・現れない数（カルミックレッスン）：" + string.Join("・", chart.KarmicLessons));

        return new ExplanationStep(index, "名前の数字分布を読む",
            "名前に1〜9の各数字が何回現れるかを数えます。最も多い数がヒドゥンパッション（隠れた情熱）、1つも現れない数がカルミックレッスン（欠落数）です。",
            body.ToString().TrimEnd(), "数字の偏り（多い数・欠けている数）から、本人も気づきにくい強みと課題が分かります。");
    }

    /// <summary>
    /// Only digit characters are kept, so a sign or any other symbol is dropped; for example,
    /// "2024" becomes 2+0+2+4.
    /// </summary>
    private static string DigitsPlus(string number) => string.Join("+", number.Where(char.IsDigit));

    /// <summary>
    /// An empty list gives a placeholder instead of an empty string, as happens for a name with no
    /// vowels.
    /// </summary>
    private static string LetterTerms(IReadOnlyList<LetterValue> letters) =>
        letters.Count == 0 ? "（該当文字なし）" : string.Join("+", letters.Select(l => $"{l.Letter}{l.Value}"));

    /// <summary>
    /// A chain of one entry means the value needed no reduction, so only the value is printed; a
    /// longer chain such as 29 then 11 prints as 29 → 11, with the master note added when IsMaster
    /// is set.
    /// </summary>
    private static string ReduceText(CoreNumber n) =>
        n.ReductionChain.Count > 1
            ? string.Join(" → ", n.ReductionChain) + (n.IsMaster ? "（マスターナンバーのため保持）" : "")
            : n.Value.ToString();
}
