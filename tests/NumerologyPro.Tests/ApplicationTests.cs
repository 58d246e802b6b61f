/*
 * Tests of NumerologyPro.Application, .Rulesets and .Text through the classes App.ConfigureServices
 * joins: DefaultRuleSetCatalog over a JsonUserRuleSetStore on a temporary path,
 * NumerologyCalculationEngine and the two reading-text generators. Expected values were worked out
 * by hand. 掲示 太郎 / KEIJI TARO / 1990-05-12 under STANDARD_JP gives life path 27/9, destiny
 * 44/8, soul 30/3, personality 14/5 (karmic debt 14), birthday 12/3, maturity 17/8; on 2025-03-20
 * the personal year is 5+3+9 = 17/8 and, at age 35, the second pinnacle (4) and challenge (2) run.
 */
using FortuneKit.Domain;
using NumerologyPro.Application.Learning;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.Readings;
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Rulesets;
using NumerologyPro.Text;
using NumerologyPro.Text.Library;

namespace NumerologyPro.Tests;

/// <summary>
/// Tests run against a fresh temporary directory per instance, since xUnit builds a new instance
/// for each test, so the rule-set file starts out absent. The constructor wires one store into both
/// the catalog and the reading use case, and Dispose removes the directory. Most tests go through
/// Chart, which pins the reference date so cycle numbers stay fixed, while Execute is checked
/// against today's date. The premium test flips a static flag and restores it in a finally block.
/// </summary>
[Collection("app")] // sets PremiumReadingLibrary.Enabled
public sealed class ApplicationTests : IDisposable
{
    /// <summary>
    /// The third argument is the spelling the letter numbers are counted from, with the space
    /// dropped (KEIJITARO in the explainer test).
    /// </summary>
    private static readonly BirthProfile Taro = new("掲示 太郎", "けいじ たろう", "KEIJI TARO", "", new(1990, 5, 12), Gender.Male);
    // HANAKO: H8 A1 N5 A1 K2 O6 = 23/5, vowels 8, consonants 15/6; 1990-08-10 gives 19+8+1 = 28/1.
    private static readonly BirthProfile Hanako = new("掲示 花子", "けいじ はなこ", "HANAKO", "", new(1990, 8, 10), Gender.Female);
    // LYNNYOKO: L3 Y7 N5 N5 Y7 O6 K2 O6 = 41/5; 1999-02-03 gives 28+2+3 = 33.
    private static readonly BirthProfile Lynn = new("試験 凛", "", "LYNN YOKO", "", new(1999, 2, 3), Gender.Female);
    /// <summary>
    /// A fixed reference date keeps personal year, pinnacle and challenge values stable: its year
    /// digits give 2+0+2+5 = 9.
    /// </summary>
    private static readonly DateOnly Ref = new(2025, 3, 20);

    /// <summary>
    /// Field initializers run before the constructor body, so _dir already exists when _rulePath is
    /// combined from it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("numpro-app-").FullName;
    private readonly string _rulePath;
    private readonly JsonUserRuleSetStore _store;
    private readonly DefaultRuleSetCatalog _catalog;
    private readonly ExecuteReadingUseCase _reading;

    public ApplicationTests()
    {
        // Only the path is set here; no file is written, so Load returns null until something is
        // saved.
        _rulePath = Path.Combine(_dir, "user-ruleset.json");
        _store = new JsonUserRuleSetStore(_rulePath);
        _catalog = new DefaultRuleSetCatalog(_store);
        // The use case gets the store as well as the catalog; the save test shows a user rule set
        // saved later reaching ComputeChart without rebuilding the catalog.
        _reading = new ExecuteReadingUseCase(_catalog, _store, new NumerologyCalculationEngine(), new ProfessionalReadingTextGenerator());
    }

    /// <summary>
    /// The recursive delete also removes the data subfolder that the spelling test creates.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The default id PythagoreanBase resolves to the profile whose id is STANDARD_JP.
    /// </summary>
    private NumerologyChart Chart(BirthProfile p, string ruleSetId = RuleSetIds.PythagoreanBase) => _reading.ComputeChart(p, ruleSetId, Ref);

    /// <summary>
    /// Returns only the headings, in text order, so tests can compare section sequences exactly.
    /// </summary>
    private static List<string> Headings(string text) => ReadingTextSections.Split(text).Select(s => s.Heading).ToList();

    [Fact]
    public void Execute_gives_chart_sectioned_text_and_twelve_months()
    {
        // Execute takes no date, so the chart and month rows follow the machine's current date
        // rather than Ref.
        var r = _reading.Execute(Taro, RuleSetIds.PythagoreanBase, "恋愛");
        var today = DateOnly.FromDateTime(DateTime.Today);
        Assert.Equal("STANDARD_JP", r.Chart.Profile.RuleSetId);
        Assert.Equal(today, r.Chart.ReferenceDate);

        // 13 core/cycle sections (the debt 14 opens the master/debt one), four deep dives and three closing ones.
        var headings = Headings(r.Text.DraftText);
        Assert.Equal(20, headings.Count);
        // The theme passed to Execute is embedded in the first heading.
        Assert.Equal("【総合所見（恋愛）】", headings[0]);
        Assert.Contains("【ライフパス 27/9（人生の幹・運命数）】", headings);
        Assert.Contains("【マスターナンバー・カルミックデット】", headings);
        Assert.Equal(new[] { "【恋愛の深掘り①　愛し方の型】", "【恋愛の深掘り②　本音と見え方の差】", "【恋愛の深掘り③　ご縁が動く時期】", "【恋愛の深掘り④　長続きの鍵】" },
            headings.Where(h => h.Contains("深掘り")));
        Assert.Equal("【本書の位置づけ・免責】", headings[^1]);
        Assert.Equal(r.Text.DraftText, r.Text.DeliveryText);
        Assert.Empty(r.Text.QualityWarnings);

        // All twelve months of the current year are listed from January, whatever the current
        // month is.
        Assert.Equal(Enumerable.Range(1, 12).Select(m => $"{today.Year}年{m}月"), r.MonthlyCycles.Select(c => c.Period));
        Assert.All(r.MonthlyCycles, c => Assert.Equal("パーソナルマンス", c.CycleType));
        // Exactly one row is marked as the current month.
        var now = Assert.Single(r.MonthlyCycles, c => c.Note == "今月");
        Assert.Equal($"{today.Year}年{today.Month}月", now.Period);
        // The use case's month row and the engine's personal month chain the same way.
        Assert.Equal(r.Chart.PersonalMonth.Label, now.NumberLabel);

        // An unknown id fails with a message naming that id.
        var ex = Assert.Throws<InvalidOperationException>(() => _reading.Execute(Taro, "NO_SUCH", "恋愛"));
        Assert.Equal("RuleSet not found: NO_SUCH", ex.Message);
    }

    [Fact]
    public void Saved_user_rule_set_is_listed_read_back_and_changes_the_life_path()
    {
        var options = new GetRuleSetsUseCase(_catalog).Execute();
        // The catalog lists thirteen rule sets, the base first, and only USER_DEFINED is editable.
        Assert.Equal(13, options.Count);
        Assert.Equal(RuleSetIds.PythagoreanBase, options[0].RuleSetId);
        Assert.Equal(RuleSetIds.UserDefined, Assert.Single(options, o => o.Editable).RuleSetId);

        // 1990-12-25: 19+3+7 = 29, then 11, kept under the default Keep112233.
        var born = Taro with { BirthDate = new(1990, 12, 25) };
        // Before any save, the user entry uses the defaults, so the master number 11 survives.
        Assert.Equal("29/11", Chart(born, RuleSetIds.UserDefined).LifePath.Label);

        // The id and name passed here are not kept: the saved profile comes back as USER_DEFINED /
        // ユーザー定義 with only the master-number mode taken over.
        new SaveUserRuleSetUseCase(_store).Execute(new CalculationProfile("MINE", "私の流派", MasterNumber: MasterNumberMode.ReduceAll));
        var saved = new GetUserRuleSetUseCase(_catalog, _store).Execute();
        Assert.Equal(new CalculationProfile("USER_DEFINED", "ユーザー定義", MasterNumber: MasterNumberMode.ReduceAll), saved);
        // The JSON uses camelCase property names and writes the enum as its name, not its number.
        var json = File.ReadAllText(_rulePath);
        Assert.Contains("\"ruleSetId\": \"USER_DEFINED\"", json);
        Assert.Contains("\"masterNumber\": \"ReduceAll\"", json);

        // Read from the store on every call: 29 → 11 → 2.
        Assert.Equal("29/2", Chart(born, RuleSetIds.UserDefined).LifePath.Label);
        // The built catalog keeps its entry; a catalog built afterwards takes the saved profile.
        Assert.Equal(MasterNumberMode.Keep112233, _catalog.GetRequired(RuleSetIds.UserDefined).Profile.MasterNumber);
        // A catalog constructed now reads the saved profile from the store when it is built.
        Assert.Equal(saved, new DefaultRuleSetCatalog(_store).GetRequired(RuleSetIds.UserDefined).Profile);
    }

    [Fact]
    public void Professional_text_adds_premium_deep_reads_only_when_enabled()
    {
        var chart = Chart(Taro);
        var generator = new ProfessionalReadingTextGenerator();
        // The premium flag is off by default, so the text has no deep-read sections.
        var plain = generator.Generate(chart, "恋愛観察レポート").DraftText;
        Assert.Equal("【総合所見（恋愛観察レポート）】", Headings(plain)[0]);
        Assert.Contains("【恋愛の深掘り①　愛し方の型】", Headings(plain));
        Assert.DoesNotContain("深読み", plain);

        // Static flag shared across tests; the finally block turns it off again even if an
        // assertion fails.
        PremiumReadingLibrary.Enabled = true;
        try
        {
            var premium = ReadingTextSections.Split(generator.Generate(chart, "恋愛観察レポート").DraftText)
                .Where(s => s.Heading.Contains("の深読み")).ToList();
            // Lessons 3, 4, 7 (of 3, 4, 7, 8); pinnacle 2 (28–36) is 4, challenge 2 is |3-1| = 2.
            Assert.Equal(new[]
            {
                "【ライフパスの深読み　恋愛】", "【ディスティニーの深読み　44/8】", "【ソウルの深読み　30/3】", "【パーソナリティの深読み　14/5】",
                "【バースデーの深読み　12/3】", "【マチュリティの深読み　17/8】", "【カルミックデット14の深読み　恋愛】",
                "【カルミックレッスン3の深読み】", "【カルミックレッスン4の深読み】", "【カルミックレッスン7の深読み】",
                "【第2ピナクルの深読み　4】", "【第2チャレンジの深読み　2】", "【パーソナルイヤーの深読み　恋愛】",
            }, premium.Select(s => s.Heading));
            // Each deep read opens with the life path's keywords and closes with a line naming the
            // number and theme.
            Assert.StartsWith("ライフパス9の方は「奉仕・完成・人道性」を人生の幹に持ちます。大切な人との関係では、", premium[0].Body);
            Assert.EndsWith("この視点として、「ライフパス9 × 恋愛の深読み」を胸に留めておいてください。", premium[0].Body);
        }
        finally
        {
            PremiumReadingLibrary.Enabled = false;
        }
    }

    [Fact]
    public void Compatibility_text_reports_scores_for_two_charts()
    {
        var a = Chart(Taro);
        var b = Chart(Hanako);
        // Life paths 9 and 1 complete each other (+10); destiny 8/5, soul 3/8, personality 5/6 and
        // birthday 3/1 add nothing: 60, work and home 58.
        var result = CompatibilityAnalyzer.Analyze(a, b);
        Assert.Equal(60, result.TotalScore);

        // The generator takes the analyzer's result rather than scoring the charts again.
        var text = new CompatibilityReadingTextGenerator().Generate(a, b, result);
        Assert.Equal(new[] { "【総合所見】", "【ライフパス】", "【ソウル】", "【恋愛】", "【結婚】", "【仕事・協力】", "【つきあい方のヒント】", "【本書の位置づけ・免責】" }, Headings(text));
        Assert.Contains("掲示 太郎 と 掲示 花子 の相性は 60 点（コアナンバー比較の参考値）。ライフパスが補完の組合せ（9と1）。足りない部分を補い合って引き合う。", text);
        Assert.Contains("掲示 太郎様（ライフパス27/9）と掲示 花子様（ライフパス28/1）のコアナンバーを比較し、総合相性はおよそ60点（普通）です。", text);
        Assert.Contains("総合スコアはおよそ60点（普通）です。", text);
        // HANAKO's vowels A1+A1+O6 total 8, a single digit, so it is shown without a compound
        // part.
        Assert.Contains("掲示 太郎様が30/3、掲示 花子様が8です。", text);
        Assert.Contains("恋愛・結婚の相性はおよそ60点（普通）。", text);
        Assert.Contains("家庭・生活の相性はおよそ58点（普通）。", text);
        Assert.Contains("仕事・協力の相性はおよそ58点（普通）。", text);
    }

    [Fact]
    public void Explainer_shows_each_derivation_step()
    {
        var steps = CalculationExplainer.Explain(Chart(Taro));
        // Steps are numbered from 1, seven in all.
        Assert.Equal(Enumerable.Range(1, 7), steps.Select(s => s.Index));
        Assert.Contains("・つづり：KEIJITARO（9文字）", steps[0].Derivation);
        // Each letter shows its value and 母 for a vowel or 子 for a consonant.
        Assert.Contains("K=2(子)　E=5(母)　I=9(母)　J=1(子)　I=9(母)　T=2(子)　A=1(母)　R=9(子)　O=6(母)", steps[0].Derivation);
        Assert.Equal("全文字合計 44・母音合計 30・子音合計 14 が、以降の名前系ナンバーの素になります。", steps[0].Result);
        // Every digit of year, month and day is added: 1+9+9+0+0+5+1+2 = 27, then 2+7 = 9.
        Assert.Equal("・1+9+9+0（年）＋ 0+5（月）＋ 1+2（日）＝ 27 → 9", steps[1].Derivation);
        Assert.Equal("ライフパスは 27/9（人生の幹）です。", steps[1].Result);
        Assert.Equal("・K2+E5+I9+J1+I9+T2+A1+R9+O6 ＝ 44 → 8", steps[2].Derivation);
        Assert.Equal("ソウルは 30/3、パーソナリティは 14/5 (KD14) です。", steps[3].Result);
        Assert.Contains("・マスターナンバー（11・22・33）：今回は該当なし。", steps[4].Derivation);
        Assert.Contains("・カルミックデット：パーソナリティに14", steps[4].Derivation);
        // Birth month and day plus the reference year's digits: 5+1+2+2+0+2+5 = 17, then 8.
        Assert.Equal("・5（生月）＋ 1+2（生日）＋ 2+0+2+5（対象年）＝ 17 → 8", steps[5].Derivation);
        // Digit counts of the nine letter values 2,5,9,1,9,2,1,9,6; the zero counts 3, 4, 7 and 8
        // are the karmic lessons used above.
        Assert.Contains("1:2　2:2　3:0　4:0　5:1　6:1　7:0　8:0　9:3", steps[6].Derivation);
    }

    [Fact]
    public void Presentation_script_files_sections_into_timed_chapters()
    {
        var text = new ProfessionalReadingTextGenerator().Generate(Chart(Taro), "恋愛").DraftText;
        // The second argument is the length in minutes: the budgets 8+7+10+5 add up to 30.
        var script = PresentationScriptBuilder.Build(text, 30);
        // Ten core sections, pinnacle/challenge/personal year, four deep dives, advice and closing.
        Assert.Equal(new[]
        {
            (ScriptChapterKind.CoreTraits, "コアナンバー", 8, 10), (ScriptChapterKind.CycleFlow, "周期の流れ", 7, 3),
            (ScriptChapterKind.ThemeDeepDive, "テーマ深掘り", 10, 4), (ScriptChapterKind.Summary, "まとめ", 5, 2),
        }, script.Select(c => (c.Kind, c.Label, c.MinutesBudget, c.Sections.Count)));
        // The summary chapter opens with the advice section.
        Assert.Equal("【開運の指針】", script[3].Sections[0].Heading);
        Assert.Equal("第一に、ライフパス9（奉仕・完成・人道性）に沿う選択を増やすこと。", script[3].Sections[0].KeyPoint);
        // An unlisted length takes the 60-minute budgets.
        Assert.Equal(new[] { 15, 15, 20, 10 }, PresentationScriptBuilder.Build(text, 45).Select(c => c.MinutesBudget));
    }

    [Fact]
    public void Premium_batch_plans_targets_and_parses_kinds()
    {
        // Only the selected ids C1 and C2 are considered, so C3 is neither a target nor skipped.
        var plan = PremiumBatchPlanner.SelectTargets(new (string, string, string, DateOnly, Gender)[]
        {
            ("C1", "掲示 太郎", "けいじ たろう", new(1990, 5, 12), Gender.Male),
            ("C2", "日付 なし", "ひづけ なし", default, Gender.Female),
            ("C3", "掲示 花子", "けいじ はなこ", new(1990, 8, 10), Gender.Female),
        }, new[] { "C1", "C2" });
        // C2 has a default birth date and is dropped, reported by name instead.
        Assert.Equal(new PremiumBatchTarget("C1", "掲示 太郎", "けいじ たろう", new(1990, 5, 12), Gender.Male), Assert.Single(plan.Targets));
        Assert.Equal(new[] { "日付 なし" }, plan.SkippedNames);

        // Blank input selects every kind in enum order.
        Assert.Equal(Enum.GetValues<PremiumBatchKind>(), PremiumBatchKinds.Parse(" "));
        Assert.Equal(new[] { PremiumBatchKind.MonthlyDeepReportPdf, PremiumBatchKind.DiffReportPdf },
            PremiumBatchKinds.Parse("月間深掘りレポート、diffreport, MonthlyDeepReportPdf"));
        // Any unknown name fails the whole parse.
        Assert.Throws<ArgumentException>(() => PremiumBatchKinds.Parse("開運手帳, 年運PDF"));
        // A number is no kind's name either, not even one of the enum's own values.
        Assert.Throws<ArgumentException>(() => PremiumBatchKinds.Parse("1"));
    }

    [Fact]
    public void Spelling_store_saves_and_reloads_per_customer()
    {
        // The data folder does not exist yet; the Save call succeeds with it missing.
        var path = Path.Combine(_dir, "data", "spellings.json");
        new JsonSpellingStore(path).Save("C1", new SpellingRecord("KEIJI TARO", "KEIZI TARO"));
        var store = new JsonSpellingStore(path);
        // A second store instance reads what the first wrote, so the entry is on disk, not only in
        // memory.
        Assert.Equal(new SpellingRecord("KEIJI TARO", "KEIZI TARO"), store.Load("C1"));
        Assert.Null(store.Load("C2"));

        store.Save("C2", new SpellingRecord("HANAKO", ""));
        store.Save("C1", new SpellingRecord("KEIJI TAROU", ""));
        // Saving C1 again replaces its record while C2's stays in the file.
        Assert.Equal(new SpellingRecord("KEIJI TAROU", ""), new JsonSpellingStore(path).Load("C1"));
        Assert.Contains("\"romanSpelling\": \"HANAKO\"", File.ReadAllText(path));

        // A file with one malformed entry is left as it is: the save fails and no spelling is lost.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"HANAKO\"", "5"));
        var damaged = File.ReadAllText(path);
        // Save reads the existing file first and throws there, so nothing is rewritten.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => store.Save("C3", new SpellingRecord("LYNN", "")));
        Assert.Equal(damaged, File.ReadAllText(path));
    }

    [Fact]
    public void Sns_cards_for_a_date()
    {
        // The SNS cards take a calculation profile rather than a rule-set id.
        var profile = _catalog.GetRequired(RuleSetIds.PythagoreanBase).Profile;
        // 2025 → 9; March 9+3 = 12/3; the 20th 3+20 = 23/5.
        Assert.Equal(new SnsTodayWorldCard(Ref, "9", "12/3", "23/5", "自由・変化・冒険", NumberCatalog.Meaning(5)),
            SnsContentBuilder.BuildTodayWorld(profile, Ref));
        // Born on a 20th: 20/2.
        Assert.Equal(new SnsTodayBornCard(Ref, "20/2", "協調・受容・パートナーシップ", "協力・感受性・調整・支援", NumberCatalog.Meaning(2)),
            SnsContentBuilder.BuildTodayBorn(profile, Ref));
        // Monday 17 March: 3+17 … 3+23; the 19th makes 22, kept as a master day.
        var week = SnsContentBuilder.BuildWeek(profile, new(2025, 3, 17));
        // Days 17 to 23 add the reduced month 3: 20 to 26, the 19th giving 22.
        Assert.Equal(new[] { "20/2", "21/3", "22", "23/5", "24/6", "25/7", "26/8" }, week.Days.Select(d => d.UniversalDayLabel));
        Assert.Equal(new DateOnly(2025, 3, 19), Assert.Single(week.Days, d => d.IsMaster).Date);
    }

    [Fact]
    public void Isolated_y_counts_as_vowel_only_under_vowel_y_kei()
    {
        // STANDARD_JP: vowels O O = 12/3, consonants 29/11.
        var standard = Chart(Lynn);
        // Under STANDARD_JP both Ys are consonants: L3+Y7+N5+N5+Y7+K2 = 29, kept as 11.
        Assert.Equal(new[] { "41/5", "12/3", "29/11" }, new[] { standard.Expression, standard.SoulUrge, standard.Personality }.Select(n => n.Label));
        // VOWEL_Y_KEI: the Y of LYNN stands between consonants, the Y of YOKO before O stays a
        // consonant: vowels 7+6+6 = 19 → 10 → 1 (debt 19), consonants 22.
        var vowelY = Chart(Lynn, "VOWEL_Y_KEI");
        // LabelWithDebt appends the karmic debt; the personality falls to 29−7 = 22, a master
        // number shown alone.
        Assert.Equal(new[] { "41/5", "19/1 (KD19)", "22" }, new[] { vowelY.Expression, vowelY.SoulUrge, vowelY.Personality }.Select(n => n.LabelWithDebt));
        // Letters keep spelling order, so the first Y is LYNN's and the second YOKO's.
        Assert.Equal(new[] { true, false }, vowelY.Letters.Where(l => l.Letter == 'Y').Select(l => l.IsVowel));
    }

    [Fact]
    public void Master_1122_reduces_33_but_keeps_11()
    {
        var standard = Chart(Lynn);
        var m1122 = Chart(Lynn, "MASTER_1122");
        // 1999-02-03 gives 1+9+9+9+2+3 = 33; the standard set keeps it bare, while MASTER_1122
        // reduces it to 6 but keeps 29/11.
        Assert.Equal(("33", "29/11"), (standard.LifePath.Label, standard.Personality.Label));
        Assert.Equal(("33/6", "29/11"), (m1122.LifePath.Label, m1122.Personality.Label));
        // Maturity: 33 + 5 = 38 → 11 against 6 + 5 = 11.
        Assert.Equal(("38/11", "11"), (standard.Maturity.Label, m1122.Maturity.Label));
    }

    [Fact]
    public void Missing_or_empty_rule_set_file_keeps_catalog_defaults()
    {
        // No file yet: Load returns null.
        Assert.Null(_store.Load());
        File.WriteAllText(_rulePath, "");
        // An empty file also returns null rather than throwing.
        Assert.Null(_store.Load());

        var catalog = new DefaultRuleSetCatalog(_store);
        var defaults = new CalculationProfile("USER_DEFINED", "ユーザー定義");
        // With nothing stored, the user entry is the profile built from its id and name alone, and
        // the use case returns the same.
        Assert.Equal(defaults, catalog.GetRequired(RuleSetIds.UserDefined).Profile);
        Assert.Equal(defaults, new GetUserRuleSetUseCase(catalog, _store).Execute());
    }
}
