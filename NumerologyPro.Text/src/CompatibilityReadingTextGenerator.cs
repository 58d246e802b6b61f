/*
 * Builds a compatibility reading for two charts as one plain-text string. It appends fixed
 * sections in order: findings, life path, optional pair readings, soul, love, marriage, work,
 * advice and disclaimer. Each section reads the charts and the theme scores in the result. A
 * missing theme or name data swaps in a fallback sentence rather than failing. Scores are labelled
 * through GradeOf.
 */
using System.Text;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Text.Library;

namespace NumerologyPro.Text;

/// <summary>
/// 相性鑑定の生成文章を組み立てる。
/// </summary>
public sealed class CompatibilityReadingTextGenerator : ICompatibilityReadingTextGenerator
{
    public string Generate(NumerologyChart chartA, NumerologyChart chartB, CompatibilityResult result)
    {
        ArgumentNullException.ThrowIfNull(chartA); ArgumentNullException.ThrowIfNull(chartB); ArgumentNullException.ThrowIfNull(result);

        var sb = new StringBuilder();
        // A display name that is null, empty or whitespace falls back to the name stored in the
        // result, so each person always gets some label.
        var nameA = string.IsNullOrWhiteSpace(chartA.Input.DisplayName) ? result.NameA : chartA.Input.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(chartB.Input.DisplayName) ? result.NameB : chartB.Input.DisplayName;
        // Both charts must have at least one letter; if either is empty, the soul comparison is
        // replaced by a note that the name-based numbers are withheld.
        var hasNames = chartA.Letters.Count > 0 && chartB.Letters.Count > 0;
        // Themes are matched by exact title string, and the first match wins; an absent theme
        // leaves null, which each later section checks before using it.
        var overall = result.Themes.FirstOrDefault(t => t.Theme == "総合");
        var love = result.Themes.FirstOrDefault(t => t.Theme == "恋愛・結婚");
        var work = result.Themes.FirstOrDefault(t => t.Theme == "仕事・協力");
        var home = result.Themes.FirstOrDefault(t => t.Theme == "家庭・生活");

        sb.AppendLine("【総合所見】");
        sb.AppendLine(result.Summary);
        sb.AppendLine($"{nameA}様（ライフパス{chartA.LifePath.Label}）と{nameB}様（ライフパス{chartB.LifePath.Label}）のコアナンバーを比較し、総合相性はおよそ{result.TotalScore}点（{GradeOf(result.TotalScore)}）です。");
        if (result.Findings.Count > 0)
        {
            foreach (var f in result.Findings)
            {
                sb.AppendLine($"・{f}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("【ライフパス】");
        sb.AppendLine(
            $"人生の歩き方を示すライフパスは、{nameA}様が{chartA.LifePath.Label}、{nameB}様が{chartB.LifePath.Label}です。" +
            "ライフパス同士の関係は、コアナンバー比較の中で最も重視される要素です。" +
            (overall is null ? "" : $" 総合スコアはおよそ{overall.Score}点（{GradeOf(overall.Score)}）です。"));
        sb.AppendLine();

        // Pair readings are written only while the premium library is enabled; otherwise the
        // output moves straight from life path to soul.
        if (PremiumReadingLibrary.Enabled)
        {
            var aBase = NumberReducer.ReduceToSingleDigit(chartA.LifePath.Value);
            var bBase = NumberReducer.ReduceToSingleDigit(chartB.LifePath.Value);
            // When B's life path is a master number, the forward reading is B's master overview;
            // otherwise it is the pair entry looked up with A's reduced value first. The backward
            // block mirrors this with the roles swapped, and a null lookup skips that heading.
            var fwd = chartB.LifePath.IsMaster
                ? CompatibilityPairLibrary.FindMasterOverview(chartB.LifePath.Value)
                : CompatibilityPairLibrary.Find(aBase, bBase);
            if (fwd is not null)
            {
                sb.AppendLine($"【相性ペアの深読み　{nameA}様から見た{nameB}様】");
                sb.AppendLine(fwd.Body);
                sb.AppendLine();
            }

            var bwd = chartA.LifePath.IsMaster
                ? CompatibilityPairLibrary.FindMasterOverview(chartA.LifePath.Value)
                : CompatibilityPairLibrary.Find(bBase, aBase);
            if (bwd is not null)
            {
                sb.AppendLine($"【相性ペアの深読み　{nameB}様から見た{nameA}様】");
                sb.AppendLine(bwd.Body);
                sb.AppendLine();
            }
        }

        sb.AppendLine("【ソウル】");
        if (hasNames)
        {
            sb.AppendLine(
                $"心の奥の欲求を示すソウルナンバーは、{nameA}様が{chartA.SoulUrge.Label}、{nameB}様が{chartB.SoulUrge.Label}です。" +
                "この数が同じ、または補完の組合せ（合計10）になるほど、言葉にせずとも本音の願いが噛み合いやすいとされます。");
        }
        else
        {
            sb.AppendLine("お相手の数秘用つづりが未登録のため、ソウルナンバーなど名前系の数の詳細な比較は保留しています。生年月日系の数（ライフパス・バースデー）を中心に判定しています。");
        }
        sb.AppendLine();

        sb.AppendLine("【恋愛】");
        sb.AppendLine(love is null ? "恋愛面の個別スコアは計算されていません。" : $"恋愛・結婚の相性はおよそ{love.Score}点（{GradeOf(love.Score)}）。{love.Comment}。");
        sb.AppendLine();

        sb.AppendLine("【結婚】");
        // Without a home theme, the marriage section still prints the advice about birthday
        // numbers.
        sb.AppendLine((home is null ? "" : $"家庭・生活の相性はおよそ{home.Score}点（{GradeOf(home.Score)}）。{home.Comment}。") +
                      "結婚生活は日々の積み重ねのため、バースデーナンバー（日常の癖）の相性も参考にしてください。");
        sb.AppendLine();

        sb.AppendLine("【仕事・協力】");
        sb.AppendLine(work is null ? "仕事面の個別スコアは計算されていません。" : $"仕事・協力の相性はおよそ{work.Score}点（{GradeOf(work.Score)}）。{work.Comment}。");
        sb.AppendLine();

        sb.AppendLine("【つきあい方のヒント】");
        sb.AppendLine($"{nameA}様と{nameB}様、それぞれのコアナンバーが示す持ち味を認め合い、違いを否定せず補い合う意識を持つと、関係はより安定します。" +
                      "相性スコアは優劣を決めるものではなく、関係を育てるための参考としてお使いください。");
        sb.AppendLine();
        sb.AppendLine("【本書の位置づけ・免責】");
        sb.AppendLine("本鑑定は数秘術に基づく相性傾向の整理であり、将来の結果や成果を保証するものではありません。数のグループ分け（1-5-7／2-4-8／3-6-9）や採点の重みは通俗代表値＝参考値であり、流派により解釈が異なります。医療・法律・税務・投資など専門領域の判断は、必ず各分野の専門家へご相談ください。");

        // TrimEnd strips the newline left by the final AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The lower bounds are inclusive, so 80 is the top band, 65 is the second band and 64 is the
    /// third. Any score under 35, including negatives, gets the last label.
    /// </summary>
    private static string GradeOf(int score) =>
        score >= 80 ? "非常に良い" :
        score >= 65 ? "良い" :
        score >= 50 ? "普通" :
        score >= 35 ? "やや注意" :
        "要配慮";
}
