/*
 * Builds a spoken consultation script as one string from a chart and a theme label. Five sections
 * are appended in a fixed order to a single StringBuilder: intro, core-number picture, strengths,
 * current timing and closing. Text for each number comes from NumberCatalog lookups on the chart's
 * precomputed values. The only values worked out here are the soul/personality match, an age and
 * the current pinnacle.
 */
using System.Text;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

/// <summary>トークテーマに合わせた話法（内部台本）下書きを生成します。断定しすぎない言い回しで構成します。</summary>
public static class TalkScriptGenerator
{
    /// <summary>相談テーマに応じたトークスクリプトを生成します。</summary>
    public static string Generate(NumerologyChart chart, string theme)
    {
        var name = chart.Input.DisplayName;
        var life = chart.LifePath;
        var soul = chart.SoulUrge;
        var expr = chart.Expression;
        var personalYear = chart.PersonalYear;

        var sb = new StringBuilder();
        sb.AppendLine($"■ トークスクリプト（{name}様 / テーマ：{theme}）");
        sb.AppendLine("※ 話し言葉の台本です。実際の会話に合わせて言い換えてご利用ください。断定は避け、傾向としてお伝えします。");
        sb.AppendLine();

        sb.AppendLine("【1. 導入（つかみ）】");
        sb.AppendLine($"「{name}様、本日はありがとうございます。生年月日とお名前から、数秘術で{name}様の本質と今の流れを観ていきますね。」");
        sb.AppendLine($"「まず{name}様の人生の幹となる数（ライフパス）は{life.Label}。{NumberCatalog.Theme(life.Value)}を持って生まれた方です。」");
        sb.AppendLine();

        sb.AppendLine("【2. 全体像（コアナンバーの骨格）】");
        sb.AppendLine($"「社会の中での表れ方（ディスティニー）は{expr.Label}、心の奥で本当に求めているもの（ソウル）は{soul.Label}です。」");
        sb.AppendLine($"「{NumberCatalog.Meaning(life.Value)}」");
        // Soul and personality are compared in their single-digit reduced form, so two values that
        // reduce alike count as matching even when their labels differ.
        var soulR = NumberReducer.ReduceToSingleDigit(soul.Value);
        var perR = NumberReducer.ReduceToSingleDigit(chart.Personality.Value);
        if (soulR != perR)
            sb.AppendLine($"「内面（ソウル{soul.Value}＝{NumberCatalog.Theme(soul.Value)}）と、外から見える印象（パーソナリティ{chart.Personality.Value}＝{NumberCatalog.Theme(chart.Personality.Value)}）に差があるので、『本当はこうしたいのに、まわりにはこう見られる』というギャップを感じやすいかもしれません。」");
        else
            sb.AppendLine("「内面と外見の印象が近いので、思っていることが素直に表に出る、裏表の少ないタイプです。」");
        sb.AppendLine();

        sb.AppendLine("【3. 強み・活かし方】");
        sb.AppendLine($"「{name}様の強みは『{NumberCatalog.Keywords(life.Value)}』。日常では、生まれ日の数（バースデー{chart.Birthday.Label}＝{NumberCatalog.Keywords(chart.Birthday.Value)}）がとっさの武器になります。」");
        // The hidden-passions sentence is skipped when the list is empty; otherwise the numbers
        // and their themes are joined with "・" in the same order.
        if (chart.HiddenPassions.Count > 0)
            sb.AppendLine($"「お名前に最も多い数は{string.Join("・", chart.HiddenPassions)}。ご自身でも気づかないうちに『{string.Join("・", chart.HiddenPassions.Select(NumberCatalog.Theme))}』が原動力になっています。」");
        sb.AppendLine();

        sb.AppendLine("【4. 今年の流れ（タイミング）】");
        // The year shown is the chart's reference date, not the current clock.
        sb.AppendLine($"「今年（{chart.ReferenceDate.Year}年）の{name}様は、9年周期でいうとパーソナルイヤー{personalYear.Label}の年。{NumberCatalog.PersonalYearGuide(personalYear.Value)}。」");
        sb.AppendLine($"「今月はパーソナルマンス{chart.PersonalMonth.Label}（{NumberCatalog.Theme(chart.PersonalMonth.Value)}）の流れです。」");
        // Age is a plain year difference that ignores month and day. For example, a birth on
        // 1990-12-01 with reference 2024-03-01 gives 34, though the person is 33. Math.Max clamps
        // it to 0 when the reference year precedes the birth year.
        var age = Math.Max(0, chart.ReferenceDate.Year - chart.Input.BirthDate.Year);
        // The first pinnacle whose inclusive age range holds the age is chosen, and a null EndAge
        // is open-ended. If no range matches, the pinnacle sentence is left out.
        var current = chart.Pinnacles.FirstOrDefault(p => age >= p.StartAge && (p.EndAge is null || age <= p.EndAge));
        if (current is not null)
            sb.AppendLine($"「人生の大きな時期（ピナクル）でいうと、いまは第{current.Index}期（{current.Number.Label}＝{NumberCatalog.Theme(current.Number.Value)}）の真っ最中です。」");
        sb.AppendLine();

        sb.AppendLine("【5. 締め（開運アドバイス）】");
        sb.AppendLine($"「まとめますと、{name}様は{NumberCatalog.Theme(life.Value)}を幹に持ち、今年は{NumberCatalog.Theme(personalYear.Value)}の流れ。迷ったときは、心の奥の願い（{NumberCatalog.Theme(soul.Value)}）を後回しにしないことが、一番の開運につながります。」");
        sb.AppendLine($"「最終的に決めるのは{name}様ご自身です。数秘はその後押しとしてお使いくださいね。本日はありがとうございました。」");

        return sb.ToString();
    }
}
