/*
 * Assembles one client reading from an already computed NumerologyChart by appending fixed
 * sections in order to a single StringBuilder: core numbers, karmic items, pinnacles and
 * challenges, yearly cycles, a theme deep dive, advice and a disclaimer. The caller's theme string
 * is reduced once to a known theme key. That key picks the premium library domains and the
 * deep-dive branch. Premium passages are added only when PremiumReadingLibrary.Enabled is set and
 * a lookup returns an entry. The finished text is then scanned by QualityCheck, and both the text
 * and the resulting issue list go into the returned DTO.
 */
using System.Text;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Text.Library;
using static NumerologyPro.Text.ReadingMaster;

namespace NumerologyPro.Text;

/// <summary>プロ監修ライブラリに依存する分析的テキスト生成。数値計算は行わない。</summary>
public sealed class ProfessionalReadingTextGenerator : IProfessionalReadingTextGenerator
{
    /// <summary>
    /// Order matters because the theme is normalised with FirstOrDefault, so the earliest entry
    /// found in the input wins: "結婚と恋愛" becomes "恋愛", since 恋愛 comes before 結婚 here. Only "総合鑑定" is
    /// changed by the Replace in Generate, so it matches on "総合". The other entries are matched as
    /// written.
    /// </summary>
    private static readonly string[] KnownThemes = { "総合鑑定", "恋愛", "結婚", "仕事", "転職", "健康", "金運" };

    /// <summary>
    /// theme must not be null, because theme.Contains is called on it. The raw theme still appears
    /// in the first heading, while themeKey drives everything that is chosen by theme. Example:
    /// "恋愛観察レポート" contains "恋愛" and becomes "恋愛", while an unmatched string such as "相性" falls back
    /// to "総合鑑定".
    /// </summary>
    public ReadingTextDto Generate(NumerologyChart chart, string theme)
    {
        var sb = new StringBuilder();
        var name = chart.Input.DisplayName;

        // ---- テーマの正規化（UIから「恋愛観察レポート」などで来ても内部テーマへ） ----
        var themeKey = KnownThemes.FirstOrDefault(t => theme.Contains(t.Replace("鑑定", ""), StringComparison.Ordinal)) ?? "総合鑑定";

        // Short aliases for the six core numbers: Label is the text shown to the reader, and Value
        // is the number passed to the NumberCatalog and premium lookups.
        var lp = chart.LifePath; var ex = chart.Expression; var su = chart.SoulUrge;
        var per = chart.Personality; var bd = chart.Birthday; var mat = chart.Maturity;

        // ---- 総合所見 ----
        sb.AppendLine($"【総合所見（{theme}）】");
        sb.AppendLine($"{name}様のコアナンバーは、ライフパス{lp.Label}・ディスティニー{ex.Label}・ソウル{su.Label}・" +
                      $"パーソナリティ{per.Label}・バースデー{bd.Label}・マチュリティ{mat.Label}です。");
        // The master sentence resolves to an empty string when IsMaster is false, so the paragraph
        // reads without a gap.
        sb.AppendLine($"人生の幹であるライフパス{lp.Value}は、{NumberEssence(lp.Value)}を示します。" +
                      $"{(lp.IsMaster ? $"マスターナンバー{lp.Value}を持つ、感受性と使命感の強い生まれです。" : "")}" +
                      $"今年のパーソナルイヤーは{chart.PersonalYear.Label}（{NumberCatalog.Theme(chart.PersonalYear.Value)}）の年に当たります。");
        sb.AppendLine();

        // ---- 計算の根拠 ----
        sb.AppendLine("【計算の根拠（つづりと生年月日）】");
        // Any LetterMap other than Chaldean is described as Pythagorean here. The letter count is
        // taken from chart.Letters, not from the length of the spelling string.
        sb.AppendLine($"名前の数値は、ご確認いただいたローマ字つづり「{chart.NormalizedSpelling}」（" +
                      $"{chart.Letters.Count}文字）から、{(chart.Profile.LetterMap == LetterMapMode.Chaldean ? "カルデア式" : "ピタゴラス式")}対応表で計算しています。");
        // The date format has no zero padding, so a birth on 5 April 1990 prints as 1990年4月5日.
        sb.AppendLine($"生年月日 {chart.Input.BirthDate:yyyy年M月d日} からライフパス（{lp.Label}）とバースデー（{bd.Label}）を導いています。" +
                      "つづりが変わると名前系の数も変わるため、旧姓・別表記での比較は流派比較・別表記欄をご覧ください。");
        sb.AppendLine();

        // ---- ライフパス ----
        sb.AppendLine($"【ライフパス {lp.Label}（人生の幹・運命数）】");
        sb.AppendLine(NumberCatalog.Meaning(lp.Value));
        sb.AppendLine($"キーワードは「{NumberCatalog.Keywords(lp.Value)}」。この数は変えるものではなく、迷ったときに戻ってくる羅針盤としてお使いください。");
        sb.AppendLine();
        // Every premium block follows the same pattern: the flag must be on, and a null lookup
        // result skips the heading too, so no empty heading is ever written. For the life path,
        // the domain comes from the theme, for example 転職 maps to "work".
        if (PremiumReadingLibrary.Enabled)
        {
            var lpDomain = DomainForLifePath(themeKey);
            var lpEntry = LifePathDomainLibrary.Find(lp.Value, lpDomain);
            if (lpEntry is not null)
            {
                sb.AppendLine($"【ライフパスの深読み　{DomainLabel(lpDomain)}】");
                sb.AppendLine(lpEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- ディスティニー ----
        sb.AppendLine($"【ディスティニー {ex.Label}（社会で果たす表現・表現数）】");
        sb.AppendLine($"名前の全文字が示すこの数は、社会の中でどんな役割を引き受けやすいかを表します。{NumberCatalog.Meaning(ex.Value)}");
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled)
        {
            // CorePositionLibrary is keyed by a position string plus the number's Value. The keys
            // used in this method are "destiny", "soul", "personality", "birthday" and "maturity".
            var exEntry = CorePositionLibrary.Find("destiny", ex.Value);
            if (exEntry is not null)
            {
                sb.AppendLine($"【ディスティニーの深読み　{ex.Label}】");
                sb.AppendLine(exEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- ソウル ----
        sb.AppendLine($"【ソウル {su.Label}（心の奥の欲求・母音の数）】");
        sb.AppendLine($"母音だけから導くこの数は、外からは見えにくい本音の願いです。{NumberCatalog.Meaning(su.Value)}");
        sb.AppendLine($"満たされない時期が続くときは、「{NumberCatalog.Theme(su.Value)}」が不足していないかを確かめてください。");
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled)
        {
            var suEntry = CorePositionLibrary.Find("soul", su.Value);
            if (suEntry is not null)
            {
                sb.AppendLine($"【ソウルの深読み　{su.Label}】");
                sb.AppendLine(suEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- パーソナリティ ----
        sb.AppendLine($"【パーソナリティ {per.Label}（周囲に映る顔・子音の数）】");
        sb.AppendLine($"子音だけから導くこの数は、初対面の相手に伝わりやすい印象です。{NumberCatalog.Meaning(per.Value)}");
        // The two numbers are compared only after ReduceToSingleDigit, so values that differ as
        // written but reduce to the same digit take the else branch and are described as matching.
        if (NumberReducer.ReduceToSingleDigit(su.Value) != NumberReducer.ReduceToSingleDigit(per.Value))
        {
            sb.AppendLine($"内面のソウル{su.Value}と外面のパーソナリティ{per.Value}が異なる組合せのため、" +
                          $"「外から見られる自分」と「本当の望み」の差を自覚しておくと、人間関係の誤解が減ります。");
        }
        else
        {
            sb.AppendLine("内面と外面の数が同系のため、思っていることが表情や態度に素直に表れる、裏表の少ない構造です。");
        }
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled)
        {
            var perEntry = CorePositionLibrary.Find("personality", per.Value);
            if (perEntry is not null)
            {
                sb.AppendLine($"【パーソナリティの深読み　{per.Label}】");
                sb.AppendLine(perEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- バースデー / マチュリティ ----
        sb.AppendLine($"【バースデー {bd.Label}（日々の武器）】");
        sb.AppendLine($"生まれ日が示すこの数は、日常の場面でとっさに出る得意技です。「{NumberCatalog.Keywords(bd.Value)}」を意識して使うと、小さな成功が積み上がります。");
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled)
        {
            var bdEntry = CorePositionLibrary.Find("birthday", bd.Value);
            if (bdEntry is not null)
            {
                sb.AppendLine($"【バースデーの深読み　{bd.Label}】");
                sb.AppendLine(bdEntry.Body);
                sb.AppendLine();
            }
        }

        sb.AppendLine($"【マチュリティ {mat.Label}（人生後半の成熟テーマ）】");
        sb.AppendLine($"ライフパスとディスティニーを足して導くこの数は、おおむね中年期以降に表に出てくる人生の集大成のテーマです。{NumberCatalog.Meaning(mat.Value)}");
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled)
        {
            var matEntry = CorePositionLibrary.Find("maturity", mat.Value);
            if (matEntry is not null)
            {
                sb.AppendLine($"【マチュリティの深読み　{mat.Label}】");
                sb.AppendLine(matEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- マスターナンバー / カルミックデット ----
        var masters = new (string Label, CoreNumber Number)[] { ("ライフパス", lp), ("ディスティニー", ex), ("ソウル", su), ("パーソナリティ", per), ("バースデー", bd), ("マチュリティ", mat) }
            .Where(x => x.Number.IsMaster).ToList();
        // The whole section is skipped only when no core number is a master and the chart has no
        // karmic debts. The masters list keeps a Japanese source label with each number, so every
        // line names where the master appears.
        if (masters.Count > 0 || chart.KarmicDebts.Count > 0)
        {
            sb.AppendLine("【マスターナンバー・カルミックデット】");
            foreach (var (src, m) in masters)
                sb.AppendLine($"・{src}にマスターナンバー{m.Value}：{NumberCatalog.Meaning(m.Value)}");
            foreach (var d in chart.KarmicDebts)
                sb.AppendLine($"・{d.Source}にカルミックデット{d.Debt}：{NumberCatalog.KarmicDebtMeaning(d.Debt)}");
            if (PremiumReadingLibrary.Enabled && chart.KarmicDebts.Count > 0)
            {
                var debtDomain = DomainForKarmic(themeKey);
                // Distinct ensures a debt that comes from several sources, for example the same
                // debt on both the life path and destiny, gets only one deep-dive passage. The
                // source list above still shows one line per source.
                foreach (var debt in chart.KarmicDebts.Select(d => d.Debt).Distinct())
                {
                    var debtEntry = KarmicLibrary.FindDebt(debt, debtDomain);
                    if (debtEntry is not null)
                    {
                        sb.AppendLine($"【カルミックデット{debt}の深読み　{DomainLabel(debtDomain)}】");
                        sb.AppendLine(debtEntry.Body);
                        sb.AppendLine();
                    }
                }
            }
            // This closing line is written only when a core number is a master. Distinct means two
            // masters with the same value print their reduced digit only once.
            if (masters.Count > 0)
                sb.AppendLine("マスターナンバーは「優れている」ではなく「振れ幅が大きい」数です。疲れたときは1桁に還元した数（" +
                              string.Join("・", masters.Select(m => NumberReducer.ReduceToSingleDigit(m.Number.Value)).Distinct()) + "）の堅実さに戻って構いません。");
            sb.AppendLine();
        }

        // ---- ヒドゥンパッション / カルミックレッスン ----
        sb.AppendLine("【ヒドゥンパッション・カルミックレッスン（名前の数字分布）】");
        // There can be several hidden passion numbers, which are joined with ・.
        // NumberCatalog.Theme is applied to each one in the same order.
        if (chart.HiddenPassions.Count > 0)
        {
            sb.AppendLine($"名前に最も多く現れる数（ヒドゥンパッション）は {string.Join("・", chart.HiddenPassions)} です。" +
                          $"{string.Join("、", chart.HiddenPassions.Select(NumberCatalog.Theme))}への情熱が、本人も気づかない原動力になっています。");
        }
        if (chart.KarmicLessons.Count > 0)
        {
            sb.AppendLine($"名前に現れない数（カルミックレッスン）は {string.Join("・", chart.KarmicLessons)} です。");
            // Every karmic lesson is listed above, but only the first three get an explanation
            // line and a premium passage, taken in chart order.
            foreach (var l in chart.KarmicLessons.Take(3))
                sb.AppendLine($"・{l}：{NumberCatalog.KarmicLessonMeaning(l)}");
            if (PremiumReadingLibrary.Enabled)
            {
                foreach (var l in chart.KarmicLessons.Take(3))
                {
                    var lessonEntry = KarmicLibrary.FindLesson(l);
                    if (lessonEntry is not null)
                    {
                        sb.AppendLine($"【カルミックレッスン{l}の深読み】");
                        sb.AppendLine(lessonEntry.Body);
                        sb.AppendLine();
                    }
                }
            }
        }
        else
        {
            // The else branch states that all numbers 1 to 9 appear in the name. It relies only on
            // the KarmicLessons list being empty.
            sb.AppendLine("名前に1〜9のすべての数が含まれており、特定の欠落テーマを持たないバランス型です。");
        }
        sb.AppendLine();

        // ---- ピナクル ----
        sb.AppendLine("【ピナクル（人生4期の頂点テーマ）】");
        // Age is the difference between calendar years only, ignoring month and day. Someone born
        // in December 1990 counts as 35 on a January 2025 reference date. It is clamped at 0 when
        // the reference year is earlier than the birth year.
        var age = Math.Max(0, chart.ReferenceDate.Year - chart.Input.BirthDate.Year);
        // The current pinnacle is the first one whose range contains that age. A null EndAge means
        // the period has no upper bound. If no range matches, there is no "現在" sentence and no
        // premium passage, but all pinnacles are still listed.
        var currentPinnacle = chart.Pinnacles.FirstOrDefault(p => age >= p.StartAge && (p.EndAge is null || age <= p.EndAge));
        foreach (var p in chart.Pinnacles)
            sb.AppendLine($"・第{p.Index}ピナクル（{p.PeriodLabel}）＝{p.Number.Label}：{NumberCatalog.PinnacleGuide(p.Number.Value)}。");
        if (currentPinnacle is not null)
            sb.AppendLine($"現在は第{currentPinnacle.Index}ピナクル（{currentPinnacle.Number.Label}）の期間です。{NumberCatalog.Theme(currentPinnacle.Number.Value)}を意識した選択が流れに乗る近道です。");
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled && currentPinnacle is not null)
        {
            var pinnacleEntry = PinnacleChallengeLibrary.Find(currentPinnacle.Number.Value, currentPinnacle.Index);
            if (pinnacleEntry is not null)
            {
                sb.AppendLine($"【第{currentPinnacle.Index}ピナクルの深読み　{currentPinnacle.Number.Label}】");
                sb.AppendLine(pinnacleEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- チャレンジ ----
        sb.AppendLine("【チャレンジ（人生4期の課題）】");
        // Challenges are matched against the same year-only age as pinnacles, with the same rule
        // for open ranges. The premium lookup below uses only the challenge Value, not its Index.
        var currentChallenge = chart.Challenges.FirstOrDefault(c => age >= c.StartAge && (c.EndAge is null || age <= c.EndAge));
        foreach (var c in chart.Challenges)
            sb.AppendLine($"・第{c.Index}チャレンジ（{c.PeriodLabel}）＝{c.Value}：{NumberCatalog.ChallengeGuide(c.Value)}。");
        if (currentChallenge is not null)
            sb.AppendLine($"いまの課題は{currentChallenge.Value}。課題は欠点ではなく、この期間に筋力がつく練習テーマです。");
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled && currentChallenge is not null)
        {
            var challengeEntry = KarmicLibrary.FindChallenge(currentChallenge.Value);
            if (challengeEntry is not null)
            {
                sb.AppendLine($"【第{currentChallenge.Index}チャレンジの深読み　{currentChallenge.Value}】");
                sb.AppendLine(challengeEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- パーソナルイヤー ----
        sb.AppendLine("【パーソナルイヤー（9年周期のいま）】");
        // The year, month and day cycles all refer to chart.ReferenceDate, not to the moment the
        // text is generated.
        sb.AppendLine($"{chart.ReferenceDate.Year}年のパーソナルイヤーは{chart.PersonalYear.Label}。{NumberCatalog.PersonalYearGuide(chart.PersonalYear.Value)}。");
        sb.AppendLine($"今月（{chart.ReferenceDate.Month}月）のパーソナルマンスは{chart.PersonalMonth.Label}（{NumberCatalog.Theme(chart.PersonalMonth.Value)}）、" +
                      $"本日のパーソナルデーは{chart.PersonalDay.Label}（{NumberCatalog.Theme(chart.PersonalDay.Value)}）です。");
        sb.AppendLine();
        if (PremiumReadingLibrary.Enabled)
        {
            var yearDomain = DomainForPersonalYear(themeKey);
            var yearEntry = PersonalYearLibrary.Find(chart.PersonalYear.Value, yearDomain);
            if (yearEntry is not null)
            {
                sb.AppendLine($"【パーソナルイヤーの深読み　{DomainLabel(yearDomain)}】");
                sb.AppendLine(yearEntry.Body);
                sb.AppendLine();
            }
        }

        // ---- テーマ別の深掘り ----
        AppendThemeDeepDive(sb, chart, themeKey);

        // ---- アドバイス ----
        sb.AppendLine("【開運の指針】");
        // The advice always uses the life path, the soul and the personal year, whatever the
        // theme.
        sb.AppendLine($"第一に、ライフパス{lp.Value}（{NumberCatalog.Theme(lp.Value)}）に沿う選択を増やすこと。合わない努力より、幹に沿う努力が実ります。");
        sb.AppendLine($"第二に、ソウル{su.Value}の欲求（{NumberCatalog.Theme(su.Value)}）を後回しにしないこと。心の燃料切れが、不調の一番の原因になります。");
        sb.AppendLine($"第三に、パーソナルイヤーの流れ（今年は{chart.PersonalYear.Value}）に合わせて、攻める年と整える年を使い分けることです。");
        sb.AppendLine();

        // ---- 結び ----
        sb.AppendLine("【むすび】");
        sb.AppendLine($"数秘術は、生年月日と名前という変わらない事実から「自分の取扱説明書」を描く占いです。{name}様の数は、欠点を直すためではなく、" +
                      "持ち味を場面に応じて使い分けるための地図としてお使いください。");
        sb.AppendLine();

        // ---- 免責 ----
        sb.AppendLine("【本書の位置づけ・免責】");
        sb.AppendLine($"本鑑定は{(chart.Profile.LetterMap == LetterMapMode.Chaldean ? "カルデア式" : "ピタゴラス式")}数秘術に基づく傾向の整理であり、将来の結果を保証するものではありません。" +
                      "マスターナンバーの扱い・Yの判定・ライフパスの算法・つづりの取り方は流派により異なり、本書は選択した流派の規則で計算しています。" +
                      "医療・法律・税務・投資など専門領域の判断は、必ず各分野の専門家へご相談ください。");

        // The check runs on the final combined text, so premium passages and catalog text are
        // screened as well as the fixed sentences.
        var final = sb.ToString();
        var issues = QualityCheck(final);
        // The same string is passed for both text arguments of ReadingTextDto, together with the
        // issues found.
        return new ReadingTextDto(final, final, issues);
    }

    /// <summary>テーマ本文は事実一覧の並べ替えではなく、各占術の意味を使って「話す」文章にする。</summary>
    private static void AppendThemeDeepDive(StringBuilder sb, NumerologyChart chart, string themeKey)
    {
        // Only the raw Values are used here, so this section never shows master labels, just the
        // numbers.
        var name = chart.Input.DisplayName;
        var lp = chart.LifePath.Value; var ex = chart.Expression.Value; var su = chart.SoulUrge.Value;
        var per = chart.Personality.Value; var bd = chart.Birthday.Value; var py = chart.PersonalYear.Value;

        // 結婚 shares the 恋愛 branch and 転職 shares the 仕事 branch, with themeKey placed in the
        // headings. The default branch serves "総合鑑定", including themes that were unmatched and
        // fell back to it. NumberForTheme comes from the statically imported ReadingMaster.
        switch (themeKey)
        {
            case "恋愛":
            case "結婚":
                sb.AppendLine($"【{themeKey}の深掘り①　愛し方の型】");
                sb.AppendLine($"ライフパス{lp}の{name}様の愛し方は、{NumberForTheme(lp, "恋愛")}。");
                sb.AppendLine();
                sb.AppendLine($"【{themeKey}の深掘り②　本音と見え方の差】");
                sb.AppendLine($"心の奥（ソウル{su}）は{NumberCatalog.Theme(su)}を求めるのに対し、相手に映る顔（パーソナリティ{per}）は{NumberCatalog.Theme(per)}の印象です。" +
                              $"{NumberForTheme(su, "恋愛")}。本音が伝わる相手かどうかが、長続きの分かれ目になります。");
                sb.AppendLine();
                sb.AppendLine($"【{themeKey}の深掘り③　ご縁が動く時期】");
                sb.AppendLine($"パーソナルイヤー2（協力）・3（社交）・6（愛と家庭）の年はご縁が動きやすい時期です。今年は{py}の年（{NumberCatalog.Theme(py)}）に当たります。" +
                              $"{NumberCatalog.PersonalYearGuide(py)}。");
                sb.AppendLine();
                sb.AppendLine($"【{themeKey}の深掘り④　長続きの鍵】");
                sb.AppendLine($"相性は「同じ数＝良い」ではなく、互いの数の役割が噛み合うかで見ます。{name}様の場合、" +
                              $"ライフパス{lp}の{NumberCatalog.Theme(lp)}を尊重してくれる相手、そしてソウル{su}の願いを笑わずに聞いてくれる相手が、安心して長く歩める相手です。");
                break;
            case "仕事":
            case "転職":
                sb.AppendLine($"【{themeKey}の深掘り①　適職の核】");
                sb.AppendLine($"社会での表現を示すディスティニー{ex}から、{NumberForTheme(ex, "仕事")}。");
                sb.AppendLine();
                sb.AppendLine($"【{themeKey}の深掘り②　働き方の型】");
                sb.AppendLine($"ライフパス{lp}の幹から見ると、{NumberForTheme(lp, "仕事")}。" +
                              $"日々の武器であるバースデー{bd}（{NumberCatalog.Keywords(bd)}）を組み合わせると、持ち味が立体的になります。");
                sb.AppendLine();
                sb.AppendLine($"【{themeKey}の深掘り③　動く時期・控える時期】");
                // Inside the shared work branch, only this timing paragraph differs between 転職 and
                // 仕事.
                if (themeKey == "転職")
                {
                    sb.AppendLine($"転職・独立はパーソナルイヤー1（開始）・5（変化）の年が追い風、4（基盤）・7（内省）の年は準備と学びに向きます。今年は{py}の年です。{NumberCatalog.PersonalYearGuide(py)}。");
                }
                else
                {
                    sb.AppendLine($"昇進・拡大はパーソナルイヤー8（達成）の年に実りやすく、9（完成）の年は次の構想づくりに向きます。今年は{py}の年です。{NumberCatalog.PersonalYearGuide(py)}。");
                }
                sb.AppendLine();
                sb.AppendLine($"【{themeKey}の深掘り④　飛躍の条件】");
                sb.AppendLine($"心の燃料であるソウル{su}（{NumberCatalog.Theme(su)}）が満たされる職場かどうかが、長期的な成果を左右します。" +
                              "条件面だけでなく「この欲求が満たせるか」を判断基準に加えてください。");
                break;
            case "健康":
                sb.AppendLine("【健康の深掘り①　体質と消耗の癖】");
                sb.AppendLine($"ライフパス{lp}の方は、{NumberForTheme(lp, "健康")}（体質の目安であり医療診断ではありません）。");
                sb.AppendLine();
                sb.AppendLine("【健康の深掘り②　心の養生】");
                sb.AppendLine($"ソウル{su}の欲求（{NumberCatalog.Theme(su)}）が長く満たされないと、心の疲れが体に出やすくなります。{NumberForTheme(su, "健康")}。");
                sb.AppendLine();
                sb.AppendLine("【健康の深掘り③　体調の波の時期】");
                sb.AppendLine($"パーソナルイヤー7（内省）・9（手放し）の年は心身の整理が必要になりやすい時期です。今年は{py}の年（{NumberCatalog.Theme(py)}）。" +
                              "疲れを感じる前に、検診と休養を先に予定へ入れてください。");
                sb.AppendLine();
                sb.AppendLine("【健康の深掘り④　日々の整え方】");
                sb.AppendLine($"バースデー{bd}の得意技（{NumberCatalog.Keywords(bd)}）を活かした気分転換が、{name}様に合う回復法です。体調の不安は早めに医療機関へご相談ください。");
                break;
            case "金運":
                sb.AppendLine("【金運の深掘り①　財の質】");
                sb.AppendLine($"ライフパス{lp}の方のお金の流れは、{NumberForTheme(lp, "金運")}。");
                sb.AppendLine();
                sb.AppendLine("【金運の深掘り②　稼ぎ方の型】");
                // The money theme reuses the "仕事" phrase for destiny, presenting the way of
                // working as the source of income.
                sb.AppendLine($"ディスティニー{ex}の働き方（{NumberForTheme(ex, "仕事")}）の延長線上に、最も自然なお金の入り口があります。");
                sb.AppendLine();
                sb.AppendLine("【金運の深掘り③　財運が動く時期】");
                sb.AppendLine($"パーソナルイヤー8（収穫）の年は実入りが、9（完成）の年は整理と手放しが中心になります。今年は{py}の年（{NumberCatalog.Theme(py)}）。" +
                              $"{NumberCatalog.PersonalYearGuide(py)}。");
                sb.AppendLine();
                sb.AppendLine("【金運の深掘り④　散財への注意】");
                sb.AppendLine($"{NumberForTheme(su, "金運")}。心の欲求（ソウル{su}）が満たされない時期の買い物は「埋め合わせ消費」になりやすいため、金額の上限を先に決めておくことをおすすめします。");
                break;
            default:
                sb.AppendLine("【総合の深掘り①　人生の主軸】");
                sb.AppendLine($"ライフパス{lp}とディスティニー{ex}が重なる方向＝{NumberCatalog.Theme(lp)}を土台に" +
                              $"{NumberCatalog.Theme(ex)}で社会と関わることが、迷ったときに戻る場所です。");
                sb.AppendLine();
                sb.AppendLine("【総合の深掘り②　対人の要】");
                sb.AppendLine($"外に映るパーソナリティ{per}（{NumberCatalog.Theme(per)}）と、内のソウル{su}（{NumberCatalog.Theme(su)}）の差を理解しておくと、人間関係の誤解が減ります。" +
                              "近しい人にだけは、本音の数を見せる練習をしてください。");
                sb.AppendLine();
                sb.AppendLine("【総合の深掘り③　時の活かし方】");
                sb.AppendLine($"9年周期の現在地（今年はパーソナルイヤー{py}）とピナクルの現在期を手帳に書き込み、攻める年と整える年を分けてください。{NumberCatalog.PersonalYearGuide(py)}。");
                sb.AppendLine();
                sb.AppendLine("【総合の深掘り④　四分野のバランス】");
                // In the overall summary, only the work phrase is based on destiny, while love,
                // money and health are all based on the life path.
                sb.AppendLine($"仕事は{NumberForTheme(ex, "仕事")}。恋愛・家庭は{NumberForTheme(lp, "恋愛")}。" +
                              $"金運は{NumberForTheme(lp, "金運")}。健康は{NumberForTheme(lp, "健康")}。");
                break;
        }
        // This blank line is added after every branch, which separates the deep dive from the
        // advice section.
        sb.AppendLine();
    }

    /// <summary>選択テーマに合わせてプレミアム文庫のドメインを選ぶ。</summary>
    private static string DomainForLifePath(string themeKey) => themeKey switch
    {
        "恋愛" or "結婚" => "love",
        "仕事" or "転職" => "work",
        "金運" => "money",
        "健康" => "health",
        _ => "social"
    };

    /// <summary>
    /// Unlike DomainForLifePath, there is no health case here, so 健康 and 総合鑑定 both fall to "habit".
    /// </summary>
    private static string DomainForKarmic(string themeKey) => themeKey switch
    {
        "恋愛" or "結婚" => "love",
        "仕事" or "転職" => "work",
        "金運" => "money",
        _ => "habit"
    };

    /// <summary>
    /// 健康 also has no separate case here, so it falls to "life", whose label covers both daily life
    /// and health.
    /// </summary>
    private static string DomainForPersonalYear(string themeKey) => themeKey switch
    {
        "恋愛" or "結婚" => "love",
        "仕事" or "転職" => "work",
        "金運" => "money",
        _ => "life"
    };

    /// <summary>
    /// Any key not listed is returned unchanged, so a new domain still shows up in headings, as its
    /// raw key.
    /// </summary>
    private static string DomainLabel(string domainKey) => domainKey switch
    {
        "love" => "恋愛",
        "work" => "仕事・適職",
        "money" => "金運",
        "health" => "健康習慣",
        "social" => "対人関係",
        "life" => "暮らし・健康",
        "habit" => "暮らしの習慣",
        _ => domainKey
    };

    /// <summary>
    /// Each listed phrase adds at most one issue, however many times it occurs. Matching is
    /// ordinal, so only the exact forms are found, for example half-width "100%". If nothing
    /// matches, an empty list is returned.
    /// </summary>
    private static IReadOnlyList<string> QualityCheck(string text)
    {
        var issues = new List<string>();
        foreach (var banned in new[] { "必ず成功", "絶対に", "100%", "不幸になる", "死ぬ", "破滅" })
        {
            if (text.Contains(banned, StringComparison.Ordinal))
                issues.Add($"断定・恐怖訴求の表現が含まれています: 「{banned}」");
        }
        return issues;
    }
}
