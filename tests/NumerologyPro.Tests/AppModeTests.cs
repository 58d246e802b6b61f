/*
 * App's command-line modes, each run once through App.OnStartup itself (App.xaml.cs linked in, the
 * WPF it touches stood in by WpfStandIns.cs) on a temporary HOME and NUMEROLOGY_PRO_DATA_DIR, and the
 * files it writes read back (JSON, PDF text through PdfPig, RTF, ICS). Without a licence App starts
 * as the trial: its shell holds the sample 佐藤 太郎 / SATO TARO / 1985-06-15 (life path
 * 1+9+8+5+0+6+1+5 = 35 → 8; destiny S1 A1 T2 O6 T2 A1 R9 O6 = 28 → 1; soul A+O+A+O = 14 → 5 and
 * personality S+T+T+R = 14 → 5, both karmic debt 14; digit 1 three times, 3 4 5 7 8 absent), which
 * the chart-based exports use; the modes that take an intake use サンプル 太郎 / SAMPLE TARO on the
 * same date (destiny 21+18 = 39 → 3, soul A1 E5 A1 O6 = 13 → 4).
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Domain;
using Microsoft.Extensions.DependencyInjection;
using NumerologyPro.Application.Operations;
using NumerologyPro.Rulesets;
using NumerologyPro.Desktop;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Presentation.ViewModels;
using static NumerologyPro.Tests.PdfTests;

namespace NumerologyPro.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another. These tests need that, since they set
/// the process-wide NUMEROLOGY_PRO_DATA_DIR variable and run App in the same process.
/// </summary>
[Collection("app")]
public sealed class AppModeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own harness, and Dispose
    /// below runs once that test ends.
    /// </summary>
    private readonly ShellHarness _h = new();

    public void Dispose() => _h.Dispose();

    /// <summary>
    /// Reads back the JSON result a mode wrote and gives its root object, the one V and Of read
    /// fields from.
    /// </summary>
    private static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    /// <summary>
    /// GetProperty throws when the field is absent, so a renamed field fails the test. ToString
    /// gives a string's text, a number's raw text, "True"/"False" for booleans and "" for a JSON
    /// null, which is why the AI test can compare ModelDetected with "".
    /// </summary>
    private static string V(JsonElement e, string name) => e.GetProperty(name).ToString();
    /// <summary>
    /// Joins several fields with "|" so one Assert.Equal checks them all. For example,
    /// IsTrialAtStartup true and TrialNavCount 4 become "True|4".
    /// </summary>
    private static string Of(JsonElement e, params string[] names) => string.Join("|", names.Select(n => V(e, n)));
    /// <summary>
    /// The DateTime has no kind, so the DateTimeOffset takes the machine's local offset.
    /// Appointments are therefore at local wall-clock hours, and the ICS test compares their UTC
    /// forms.
    /// </summary>
    private static DateTimeOffset Local(DateOnly day, int hour) => new(day.ToDateTime(new TimeOnly(hour, 0)));

    /// <summary>
    /// Concatenates the page texts with nothing between them, so a searched phrase may run across a
    /// page break.
    /// </summary>
    private static string PdfText(string path) => string.Concat(Pages(path));

    /// <summary>Runs App with the arguments and gives the one file it wrote matching the pattern.</summary>
    private (int? Code, string File) Export(string dir, string pattern, params string[] args)
    {
        // The mode goes first, then the output folder, then the remaining options. For example,
        // Export("cal", "*.pdf", "--export-calendar-pdf", "--year", "2026") runs
        // "--export-calendar-pdf <out>/cal --year 2026". Single throws unless exactly one file
        // below that folder, subfolders included, matches the pattern, so a mode that writes none
        // or two fails here.
        var (code, _) = _h.Run([.. args.Take(1), _h.Out(dir), .. args.Skip(1)]);
        return (code, Directory.GetFiles(_h.Out(dir), pattern, SearchOption.AllDirectories).Single());
    }

    /// <summary>
    /// The store is initialised before each create. The tests pass default (0001/01/01) as the
    /// birth date of a customer the exports are expected to skip.
    /// </summary>
    private async Task<CustomerDto> Customer(string name, string kana, DateOnly birth)
    {
        await _h.Provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync();
        return await _h.Provider.GetRequiredService<CreateCustomerUseCase>().ExecuteAsync(new(name, kana, birth, null, Gender.Male, "", ""));
    }

    /// <summary>
    /// Every appointment costs 5000 and has the status 予約; the ICS test expects exactly these in
    /// its DESCRIPTION.
    /// </summary>
    private async Task<AppointmentDto> Appointment(string name, DateTimeOffset at, string theme, string memo = "")
    {
        await _h.Provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync();
        return await _h.Provider.GetRequiredService<CreateAppointmentUseCase>().ExecuteAsync(new(name, at, 5000, theme, "予約", memo));
    }

    [Fact]
    public void SelfTest_ReportsTheTrialStart_AndADataFolderItCannotWrite()
    {
        File.Delete(_h.P("app-state.json")); // a first start
        // A folder below a plain file cannot be created, even for root: the shell still starts and
        // its first-run diagnostics name the folder.
        File.WriteAllText(_h.Out("blocker"), "");
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", _h.Out("blocker/data"));
        // Run gives the exit code and the service provider of the App it started, from which the
        // shell and window are read.
        var (code, app) = _h.Run("--self-test", _h.Out("blocked.json"));
        // Even with the data folder blocked, the self-test exits 0 and passes.
        Assert.Equal((0, "PASS"), (code, V(Json(_h.Out("blocked.json")), "Result")));
        Assert.Contains(app.GetRequiredService<ShellViewModel>().DiagnosticsLines, l => l.StartsWith("NG　データフォルダ：書き込みできません"));
        // The failed start does not mark the first run done, so the run below still starts on the
        // first-run screen.
        Assert.False(new JsonAppStateStore(_h.P("app-state.json")).Load().FirstRunCompleted);

        // A writable data folder, so this second run can finish its first start.
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", _h.Out("data"));
        (code, app) = _h.Run("--self-test", _h.Out("self.json"));
        var r = Json(_h.Out("self.json"));
        Assert.Equal(0, code);
        // The trial window spans the year 1985, which holds the sample birth date; the monthly
        // test's 1990 date falls outside it.
        Assert.Equal("True|1985/01/01〜1985/12/31|初回起動・自動診断|False|LP 35/8 / EX 28/1 / SO 14/5 / PE 14/5",
            Of(r, "IsTrialAtStartup", "TrialWindow", "StartupScreen", "StartupNavEnabled", "StartupCoreNumbers"));
        // The trial probe's screens and rule sets (its date checks go into Result).
        Assert.Equal("False|4|IntakeExecution/ChartWorkbench/ReadingTextEditor/Settings|1",
            Of(r, "TrialIsLocked", "TrialNavCount", "TrialNavScreens", "TrialRuleSetCount"));
        Assert.Equal("数秘術プロプレミアム鑑定ソフト|ライセンス未認証（体験版）です。|4|1|1|4",
            Of(r, "ProductName", "LicenseState", "NavCount", "RuleSetCount", "CustomerCount", "DiagnosticsCount"));
        // Birthday 15/6 is day 15, 1+5 = 6; maturity 9 is life path 8 + destiny 1.
        Assert.Equal("True|SATOTARO|35/8|28/1|14/5|14/5|15/6|9|4|4|1|3・4・5・7・8|ソウル14・パーソナリティ14|12|12|0",
            Of(r, "ReadingExecuted", "Spelling", "LifePath", "Expression", "SoulUrge", "Personality", "Birthday", "Maturity", "PinnacleCount",
               "ChallengeCount", "HiddenPassions", "KarmicLessons", "KarmicDebts", "YearSeriesCount", "MonthlyCycleCount", "AppointmentCount"));
        var shell = app.GetRequiredService<ShellViewModel>();
        // With a writable folder every diagnostics line passes.
        Assert.All(shell.DiagnosticsLines, l => Assert.StartsWith("OK　", l));
        Assert.Equal("1985/06/15", shell.IntakeBirthDateText); // the probe put the date back
        // After a clean start the first run is recorded as done.
        Assert.True(new JsonAppStateStore(_h.P("app-state.json")).Load().FirstRunCompleted);
    }

    [Fact]
    public async Task VerifyCompat_RegistersTwoCustomers_AndWritesTheirCompatibilityPdf()
    {
        // This mode creates its two customers itself, so the test registers none beforehand.
        var (code, _) = _h.Run("--verify-compat", _h.Out("compat.json"));
        var r = Json(_h.Out("compat.json"));
        var pdf = V(r, "PdfOutputPath");
        try
        {
            Assert.Equal((0, "PASS", "PASS", "検証 太郎", "検証 花子", "Compatibility"),
                (code, V(r, "Result"), V(r, "PdfResult"), V(r, "CustomerA"), V(r, "CustomerB"), V(r, "SelectedScreen")));
            Assert.Equal("相性鑑定書（PDF）を作成しました。", V(r, "StatusMessage"));
            // The PDF title names customer B before customer A.
            Assert.Contains("検証花子様＆検証太郎様", Pages(pdf)[0]);
            // An empty query with 10 and 0 lists the stored customers. Ordering the names drops
            // any dependence on search order.
            var stored = await _h.Provider.GetRequiredService<SearchCustomersUseCase>().ExecuteAsync(new("", 10, 0));
            Assert.Equal(["検証 太郎", "検証 花子"], stored.Select(c => c.DisplayName).Order());
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(pdf)!, true); // App's fixed folder under the temp path
        }
    }

    [Fact]
    public void AiChatAndSocialTests_RunOfflineWithoutTheModel()
    {
        _h.Run("--ai-test", _h.Out("ai.json"));
        var ai = Json(_h.Out("ai.json"));
        // The trial has no local model, so the offline polisher does the work.
        Assert.Equal(("", "False", "オフライン整文（規則による整形）"), (V(ai, "ModelDetected"), V(ai, "UsedLocalModel"), V(ai, "Mode")));
        Assert.StartsWith("【総合所見（総合鑑定）】\n佐藤 太郎様のコアナンバーは、ライフパス35/8・ディスティニー28/1", V(ai, "Input"));
        Assert.EndsWith("\n\n" + NumerologyAppPlatform.OfflinePolisherTrailer, V(ai, "Output"));
        // The polisher keeps every 【…】 heading of the input, in the same order.
        Assert.Equal(Regex.Matches(V(ai, "Input"), "【[^】]+】").Select(m => m.Value), Regex.Matches(V(ai, "Output"), "【[^】]+】").Select(m => m.Value));
        Assert.Contains("軽量AIのモデルが見つからないため、オフライン整文で仕上げました。", ai.GetProperty("Notes").EnumerateArray().Select(n => n.GetString()));

        // The trial has no assistant.
        _h.Run("--chat-test", _h.Out("chat.json"), "--q", "ピナクルとは？");
        var chat = Json(_h.Out("chat.json"));
        // The chart is loaded, yet the trial answers with the product-only notice.
        Assert.Equal(("ピナクルとは？", "AIアシスタントは製品版の機能です。ライセンス認証後にご利用ください。", "True", "False"),
            (V(chat, "Question"), V(chat, "Answer"), V(chat, "ChartLoaded"), V(chat, "AiAvailable")));

        // SAMPLE TARO: life path 8, destiny 3, soul 4; no name of the client in the post.
        _h.Run("--social-test", _h.Out("social.json"));
        var social = Json(_h.Out("social.json"));
        var draft = V(social, "SocialPostDraftText");
        Assert.StartsWith("【鑑定メモ】\n・占術：数秘術\n・鑑定テーマ：総合鑑定\n・ライフパスナンバー：8\n・ディスティニーナンバー：3\n・ソウルナンバー：4\n", draft);
        Assert.EndsWith("\n詳しい鑑定はお気軽にご相談ください。\n#数秘術 #数秘術鑑定 #占い", draft);
        // The reported length is draft.Length, the draft's count of UTF-16 characters.
        Assert.Equal($"投稿文を作成しました（オフライン作成（鑑定要約から組み立て）・{draft.Length}文字）。", V(social, "SocialPostStatus"));
        Assert.Equal("False|False|False", Of(social, "DraftContainsSampleGivenName", "DraftContainsSampleSurname", "DraftContainsSampleSpelling"));
    }

    [Fact]
    public void RenderUi_SetsUpTheScreen_AndAsksTheWindowForItsTabAndPicture()
    {
        // 1985/03/09: 1+9+8+5+0+3+0+9 = 35 → 8.
        var (code, app) = _h.Run("--render-ui", _h.Out("ui.png"), "--screen", "takujitsu", "--birth", "1985/03/09", "--name", "山田 花子");
        var shell = app.GetRequiredService<ShellViewModel>();
        var window = app.GetRequiredService<MainWindow>();
        // The takujitsu screen opens the Practice screen, with the chart built from the given
        // birth date.
        Assert.Equal((0, AppScreen.Practice, false, "35/8"), (code, shell.SelectedScreen, shell.IsTrial, shell.LastChart!.LifePath.Label));
        Assert.StartsWith("山田 花子様の「開業」に向く日を、今後90日から上位15件提案しました", shell.EventDateStatus);
        Assert.Equal(15, shell.EventDateResults.Count);
        // The render mode opens one tab and renders the picture at 1600 × 920 to the given path.
        Assert.Equal(((1, 0, 0), (_h.Out("ui.png"), 1600d, 920d)), (window.Tabs, window.Rendered!.Value));
        // Rendering does not show the window.
        Assert.False(window.Shown);

        // Without a mode App opens the window, here on the screen --open-screen names.
        (code, app) = _h.Run("--open-screen", "library");
        // With no mode App returns no exit code, and it shows the window.
        Assert.Equal((null, AppScreen.LibraryViewer, true), (code, app.GetRequiredService<ShellViewModel>().SelectedScreen, app.GetRequiredService<MainWindow>().Shown));
    }

    [Fact]
    public void SamplePdf_HoldsTheSampleChart_MarkedAsTrial()
    {
        // The same date read with SAMPLE TARO gives destiny 39/3 beside life path 35/8, which the
        // last check looks for.
        var (code, pdf) = Export("sample", "*.pdf", "--export-sample-pdf", "--trial");
        var r = Json(_h.Out("sample/sample-standard-pdf-result.json"));
        // The OutputPath in the result JSON is the one PDF found in the folder.
        Assert.Equal((0, pdf, "標準版鑑定書（PDF）を作成しました。"), (code, V(r, "OutputPath"), V(r, "Message")));
        Assert.EndsWith("_標準版鑑定書.pdf", pdf);
        var pages = Pages(pdf);
        Assert.Contains("サンプル太郎様", pages[0]);
        Assert.Contains("体験版SAMPLE", pages[0]);
        Assert.Contains(pages, p => p.Contains("39/3") && p.Contains("35/8"));
    }

    [Fact]
    public void CalendarPdf_ForAYear()
    {
        // 2026 → universal year 2+0+2+6 = 10/1, January's universal month 1+1 = 2.
        var (code, pdf) = Export("cal", "*.pdf", "--export-calendar-pdf", "--year", "2026");
        var pages = Pages(pdf);
        // The page count the mode reports must equal the number of pages read back from the PDF.
        Assert.Equal((0, V(Json(_h.Out("cal/calendar-pdf-result.json")), "PageCount")), (code, pages.Length.ToString()));
        Assert.Contains("世界年（ユニバーサルイヤー）10/1", pages[0]);
        // Page 0 is the year overview, so January starts on page 1.
        Assert.Contains("2026年1月世界月（UM）2", pages[1]);
        Assert.Contains(pages, p => p.StartsWith("2026年12月"));
        // The notes page closes the calendar.
        Assert.Contains("ご利用にあたって", pages[^1]);
    }

    [Fact]
    public void TakujitsuPdf_RanksTheDaysOfTheSpanForThePurpose()
    {
        var (code, pdf) = Export("taku", "*.pdf", "--export-takujitsu-pdf", "--purpose", "結婚・入籍", "--from", "2026-03-01", "--days", "10");
        Assert.Equal((0, "5"), (code, V(Json(_h.Out("taku/takujitsu-pdf-result.json")), "RecommendedCount")));
        var pages = Pages(pdf);
        Assert.Contains("佐藤太郎様", pages[0]);
        Assert.Contains("2026年3月1日〜2026年3月10日（10日間）", pages[0]);
        // All ten days of the span are ranked, and five of them get ◎ or ○.
        Assert.Contains("上位10件（うち◎○5件）", pages[0]);
        // Personal year 6 + 6 + 10 = 22, March 4 + 3 = 7, day 7+d; universal day 4+d. Marriage: personal
        // days 6, 2 (11) +3, 3, 4 +1, 5, 7 -2; a universal day of those sets ±1, a master day +1.
        // 3/4: 11 (+3+1) = 4 ◎; 3/8: 15/6 (+3), world 12/3 (+1) = 4 ◎; 3/2: 9, world 6 = 1 ○;
        // 3/5: 12/3 = 1 ○; 3/6: 13/4 = 1 ○; the other five fall below.
        Assert.Contains("内訳◎2日／○3日／△5日", pages[1]);
        // IndexOf gives -1 for a missing row. Indexes in ascending order prove the rows stand on
        // the page in this ranked order.
        var ranked = new[] { "2026/3/4(水)水曜11◎", "2026/3/8(日)日曜15/6◎", "2026/3/2(月)月曜9○", "2026/3/5(木)木曜12/3○", "2026/3/6(金)金曜13/4○" }
            .Select(row => pages[1].IndexOf(row)).ToList();
        Assert.DoesNotContain(-1, ranked);
        Assert.Equal(ranked.Order(), ranked);
    }

    [Fact]
    public void TechoPdf_ForAYear()
    {
        var (code, pdf) = Export("techo", "*.pdf", "--export-techo-pdf", "--year", "2026");
        var pages = Pages(pdf);
        Assert.Equal((0, V(Json(_h.Out("techo/techo-pdf-result.json")), "PageCount")), (code, pages.Length.ToString()));
        // The count is a lower bound only.
        Assert.True(pages.Length >= 16);
        Assert.Contains("佐藤太郎様", pages[0]);
        // In 2026 the sample born in 1985 turns 2026 − 1985 = 41.
        Assert.Contains("2026年の年間概観41歳の1年間", pages[2]);
        Assert.Contains(pages, p => p.StartsWith("12月パーソナルマンス"));
        Assert.Contains("巻末メモ", pages[^1]);
    }

    [Fact]
    public void MonthlyPdf_ForTheIntake_RefusingABirthDateTheTrialDoesNotTake()
    {
        // The trial refuses the 1990 birth date, exits 1 and writes nothing.
        Assert.Equal(1, _h.Run("--export-monthly-pdf", _h.Out("none"), "--year", "2026", "--month", "3", "--birth", "1990/05/12").Code);
        Assert.Empty(Directory.GetFiles(_h.Out("none")));

        // Only the name is given, so the sample birth date is used.
        var (code, pdf) = Export("monthly", "*.pdf", "--export-monthly-pdf", "--year", "2026", "--month", "3", "--name", "山田 花子");
        var pages = Pages(pdf);
        Assert.Equal((0, V(Json(_h.Out("monthly/monthly-deep-report-pdf-result.json")), "PageCount")), (code, pages.Length.ToString()));
        Assert.Contains("山田花子様", pages[0]);
        Assert.Contains("2026年3月1日〜31日", pages[0]);
        // The daily table runs to the month's last day.
        Assert.Contains(pages, p => p.StartsWith("日別詳細表2026年3月31日分"));
        Assert.Contains(pages, p => p.StartsWith("週別リズム"));
    }

    [Fact]
    public void DiffPdf_ListsTheChangesSinceThePreviousReading()
    {
        // The previous reading is set to 31 December of last year, so New Year's Day lies between
        // it and today. For example, if today falls in 2026, this date is 2025/12/31.
        var from = new DateOnly(DateTime.Today.Year - 1, 12, 31);
        var (code, pdf) = Export("diff", "*.pdf", "--export-diff-pdf", "--from", from.ToString("yyyy-MM-dd"));
        // The message prints the date as yyyy/M/d, while the PDF prints it in 年月日 form.
        Assert.Equal((0, $"前回（{from:yyyy/M/d}）からの差分レポートを作成しました。"), (code, V(Json(_h.Out("diff/diff-pdf-result.json")), "Message")));
        var text = PdfText(pdf);
        Assert.Contains($"前回の鑑定日{from:yyyy年M月d日}", text);
        // New Year's Day brought this year's personal year, the one the shell's chart holds.
        Assert.Contains($"パーソナルイヤーが{_h.Shell.LastChart!.PersonalYear.Label}へ切り替わり", text);
    }

    [Fact]
    public void RuleSetPdf_ComparesEveryPreset()
    {
        var (code, pdf) = Export("rules", "*.pdf", "--export-ruleset-pdf");
        // The title counts 13 presets.
        Assert.Equal((0, "流派比較レポート（13流派）を作成しました。"), (code, V(Json(_h.Out("rules/ruleset-comparison-pdf-result.json")), "Message")));
        var pages = Pages(pdf);
        Assert.Contains("サンプル太郎様同一の生年月日・つづりを13流派で計算", pages[0]);
        Assert.Contains(pages, p => p.StartsWith("比較表コアナンバー基準＝ピタゴラス式標準"));
        // Each preset in the catalog must appear somewhere in the PDF. Its name is matched without
        // spaces, because the text read back has none.
        Assert.All(_h.Provider.GetRequiredService<IRuleSetCatalog>().GetAll(), d => Assert.Contains(pages, p => p.Contains(d.DisplayName.Replace(" ", ""))));
        Assert.Contains(pages, p => p.Contains("流派差の解説"));
    }

    [Fact]
    public async Task FamilyPdf_NeedsThreeCustomersWithABirthDate()
    {
        await Customer("掲示 太郎", "けいじ たろう", new(1990, 5, 12));
        await Customer("掲示 花子", "けいじ はなこ", new(1990, 8, 10));
        await Customer("佐藤 次郎", "さとう じろう", default);
        // Only two customers have a birth date here, since 佐藤 次郎 has none, so asking for three
        // fails with 1.
        Assert.Equal(1, _h.Run("--export-family-pdf", _h.Out("none"), "--family-count", "3").Code);

        // A fourth customer gives three with a birth date.
        await Customer("掲示 一郎", "けいじ いちろう", new(2018, 11, 3));
        var (code, pdf) = Export("family", "*.pdf", "--export-family-pdf", "--family-count", "3");
        // Three members make 3 · 2 / 2 = 3 pairs.
        Assert.Equal((0, "家族相性マトリクスPDF（3名・3組）を作成しました。"), (code, V(Json(_h.Out("family/family-matrix-pdf-result.json")), "Message")));
        var pages = Pages(pdf);
        Assert.Contains("ご家族様ご家族・親しいご関係にある3名", pages[0]);
        Assert.Contains("掲示一郎2018年11月3日", pages[0]);
        Assert.Contains(pages, p => p.StartsWith("相性マトリクス"));
        // The pair may be named in either order.
        Assert.Contains(pages, p => p.Contains("掲示花子×掲示太郎") || p.Contains("掲示太郎×掲示花子"));
        // The customer without a birth date is left out of the matrix.
        Assert.DoesNotContain(pages, p => p.Contains("佐藤次郎"));
    }

    [Fact]
    public void MailDraft_MeetsItsLength_AndItsPdfCarriesTheFilledTemplates()
    {
        // A greeting template with placeholders is saved first; the PDF must show it filled with
        // the customer's name and the category label.
        new JsonMailTemplateStore(_h.P("mail-templates.json")).Save(new MailTemplateSet { Greeting = "{customerName} 様　{category}のご鑑定です。" });
        var (code, pdf) = Export("mail", "*.pdf", "--export-mail-draft", "--chars", "800", "--theme", "仕事運");
        var r = Json(_h.Out("mail/mail-draft-result.json"));
        // With --chars 800 the bounds are 800 − 10% = 720 and 800 + 10% = 880, and the theme 仕事運
        // maps to the category work.
        Assert.Equal((0, "work|仕事|720|880|True"), (code, Of(r, "CategoryId", "CategoryLabel", "LowerBound", "UpperBound", "WithinBounds")));
        var headings = r.GetProperty("UsedHeadings").EnumerateArray().Select(e => e.GetString()!).ToList();
        Assert.Equal("【総合所見（仕事）】", headings[0]);
        Assert.StartsWith("【仕事の深掘り①", headings[1]);
        // No disclaimer section counts towards the draft.
        Assert.DoesNotContain(headings, h => h.Contains("免責"));
        var text = PdfText(pdf);
        Assert.Contains("佐藤太郎様仕事のご鑑定です。", text);
        // The PDF shows the character count reported in the JSON beside the target.
        Assert.Contains($"{V(r, "CharCount")}字（目安800字）", text);
    }

    [Fact]
    public void LecturerKit_AtTwoLevels_MasksTheName()
    {
        var (code, pdf) = Export("kit1", "*.pdf", "--export-lecturer-kit", "--level", "beginner");
        var r = Json(_h.Out("kit1/lecturer-kit-pdf-result.json"));
        Assert.Equal((0, "Beginner|4|2|3|5"), (code, Of(r, "Level", "StepCount", "MaskedStepCount", "QuizCount", "FaqCount")));
        var text = PdfText(pdf);
        // The kit keeps the birth date and gender but drops the sample's name in both its Japanese
        // and Latin forms.
        Assert.Contains("1985年6月15日生まれ・男性", text);
        Assert.DoesNotMatch("SAMPLE|サンプル", text);

        (code, pdf) = Export("kit2", "*.pdf", "--export-lecturer-kit", "--level", "中級");
        r = Json(_h.Out("kit2/lecturer-kit-pdf-result.json"));
        Assert.Equal((0, "Intermediate|7|4|6|10"), (code, Of(r, "Level", "StepCount", "MaskedStepCount", "QuizCount", "FaqCount")));
        // Seven steps at this level, so the PDF reaches 手順7.
        Assert.Contains("手順7", PdfText(pdf));
    }

    [Fact]
    public async Task FollowUp_WritesALetterForEachCustomerWithAChange()
    {
        // A birthday ten days ahead, for a customer born 40 years before it, falls inside the
        // three months asked for.
        var birthday = DateOnly.FromDateTime(DateTime.Today).AddDays(10);
        await Customer("掲示 太郎", "けいじ たろう", birthday.AddYears(-40));
        await Customer("佐藤 次郎", "さとう じろう", default);
        var (code, pdf) = Export("follow", "*.pdf", "--export-followup", "--months", "3");

        var r = Json(_h.Out("follow/followup-dashboard-result.json"));
        // There are two customers; the one without a birth date is skipped, leaving one letter.
        Assert.Equal((0, "2|1|1"), (code, Of(r, "CustomerCount", "SkippedCustomerCount", "FollowUpTargetCount")));
        Assert.Equal("佐藤 次郎", r.GetProperty("SkippedCustomerNames")[0].GetString());
        var events = r.GetProperty("Letters")[0].GetProperty("Events").EnumerateArray().ToList();
        // The letter holds the 40th-birthday event on that date.
        Assert.Contains(events, e => (V(e, "Date"), V(e, "Kind"), V(e, "Title")) == (birthday.ToString("yyyy-MM-dd"), "誕生日", "40歳の誕生日"));
        var text = PdfText(pdf);
        Assert.Contains("掲示太郎様へのお便り", text);
        Assert.Contains("数秘術の鑑定「フォローセンターからのお便り」", text);
        // The letter names the skipped customer.
        Assert.Contains("1名（佐藤次郎）", text);
    }

    [Fact]
    public async Task PrepSheet_GathersEachAppointmentsCustomerSessionAndNote()
    {
        // 掲示 太郎 / 1990-05-12 on 2025-03-20: life path 27/9, personal year 5+3+9 = 17/8.
        var day = new DateOnly(2025, 3, 20);
        var taro = await Customer("掲示 太郎", "けいじ たろう", new(1990, 5, 12));
        // A stored reading session for 掲示 太郎 gives the sheet a previous session to show.
        await _h.Provider.GetRequiredService<CreateReadingSessionUseCase>().ExecuteAsync(new(taro.CustomerId, "STANDARD_JP", "仕事", "{}", "{}", "", "", ""));
        await Appointment("掲示 太郎", Local(day, 10), "恋愛");
        // 新規 様 is not in the ledger, so the sheet adds its own 様 after the name and flags it as
        // unknown.
        await Appointment("新規 様", Local(day, 14), "恋愛");
        // This appointment is the day after the sheet's date, so only two are counted.
        await Appointment("掲示 太郎", Local(day.AddDays(1), 10), "恋愛");
        new JsonCockpitNoteStore(_h.P("cockpit-notes.json")).Append(taro.CustomerId, new(DateTimeOffset.Now, "仕事", 600, "転職の時期を気にされていた", "N-1"));

        var (code, pdf) = Export("prep", "*.pdf", "--export-prepsheet", "--date", "2025-03-20");
        Assert.Equal((0, "2"), (code, V(Json(_h.Out("prep/prepsheet-result.json")), "AppointmentCount")));
        var text = PdfText(pdf);
        Assert.Contains("予約2件", text);
        Assert.Contains("27/9", text);
        Assert.Contains("17/8", text);
        Assert.Contains("転職の時期を気にされていた", text);
        Assert.Contains("新規様様（恋愛）※顧客台帳に同じお名前が見つかりません", text);
    }

    [Fact]
    public void TextReport_IsTheShellsReadingInRtf()
    {
        var (code, rtf) = Export("text", "*.rtf", "--export-text", "--format", "rtf");
        Assert.Equal((0, "Rtf|RTF（Word）形式で鑑定書を書き出しました。"), (code, Of(Json(_h.Out("text/text-export-result.json")), "Format", "Message")));
        var raw = File.ReadAllBytes(rtf);
        Assert.All(raw, b => Assert.True(b < 0x80));
        var text = Regex.Replace(Encoding.ASCII.GetString(raw), @"\\u(-?\d+)\?", m => ((char)(short)int.Parse(m.Groups[1].Value)).ToString());
        Assert.StartsWith(@"{\rtf1\ansi", text);
        Assert.Contains("お名前：佐藤 太郎 様", text);
        Assert.Contains("【総合所見（総合鑑定）】", text);
        Assert.Contains("・ライフパス：35/8", text);
    }

    [Fact]
    public async Task Ics_HoldsTheAppointmentsOfTheSpanAsRfc5545Events_AndNoneWritesNoFile()
    {
        var from = new DateOnly(2025, 3, 20);
        // With no appointments in the span, the mode exits 1, explains why and writes no .ics
        // file.
        Assert.Equal(1, _h.Run("--export-ics", _h.Out("ics"), "--from", "2025-03-20", "--days", "7").Code);
        Assert.Equal("2025/03/20から7日間に書き出す予約がありません。", V(Json(_h.Out("ics/ics-export-result.json")), "Message"));
        Assert.Empty(Directory.GetFiles(_h.Out("ics"), "*.ics"));

        // The long name pushes the SUMMARY line past 75 octets, so it has to be folded.
        var longName = "掲示 太郎" + new string('長', 30);
        // The memo holds ';', ',' and '\', which the DESCRIPTION must escape.
        var first = await Appointment(longName, Local(from, 10), "恋愛", "紹介; 再来, 2回目\\特記");
        await Appointment("掲示 花子", Local(from.AddDays(6), 15), "");
        // The seventh day after the start is outside a 7-day span, which covers days 0 to 6, so
        // this appointment is not exported.
        await Appointment("掲示 次郎", Local(from.AddDays(7), 9), "仕事");
        var (code, ics) = Export("ics", "*.ics", "--export-ics", "--from", "2025-03-20", "--days", "7");

        Assert.Equal((0, "2"), (code, V(Json(_h.Out("ics/ics-export-result.json")), "EventCount")));
        var raw = File.ReadAllText(ics);
        // Every line break must be CRLF, with no bare LF.
        Assert.DoesNotMatch("[^\r]\n", raw);
        // Dropping the empty element after the final CRLF.
        var physical = raw.Split("\r\n")[..^1];
        // Each physical line is at most 75 octets of UTF-8, and the check prints the line that
        // breaks it.
        Assert.All(physical, l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75, l));
        Assert.Contains(physical, l => l.StartsWith(' '));
        // Removing each CRLF followed by a space unfolds the continuation lines back into whole
        // lines.
        var lines = raw.Replace("\r\n ", "").Split("\r\n");
        Assert.Equal(["BEGIN:VCALENDAR", "VERSION:2.0"], lines[..2]);
        Assert.Contains($"UID:{first.AppointmentId}@numerology-pro", lines);
        // Times are written in UTC with a Z suffix; each appointment lasts one hour.
        Assert.Contains($"DTSTART:{Local(from, 10).UtcDateTime:yyyyMMdd'T'HHmmss'Z'}", lines);
        Assert.Contains($"DTEND:{Local(from, 11).UtcDateTime:yyyyMMdd'T'HHmmss'Z'}", lines);
        Assert.Contains($"SUMMARY:{longName} 様 鑑定（恋愛）", lines);
        // The price reads 5\,000 with its comma escaped; lines within the text are joined by a
        // literal \n.
        Assert.Contains(@"DESCRIPTION:テーマ: 恋愛\n料金: 5\,000円\n状態: 予約\nメモ: 紹介\; 再来\, 2回目\\特記", lines);
        // An empty theme leaves the parenthesised theme out of the summary.
        Assert.Single(lines, "SUMMARY:掲示 花子 様 鑑定");
    }

    [Fact]
    public async Task Batch_MakesEachKindForEachCustomerWithABirthDate()
    {
        await Customer("掲示 太郎", "けいじ たろう", new(1990, 5, 12));
        await Customer("掲示 花子", "けいじ はなこ", new(1990, 8, 10));
        await Customer("佐藤 次郎", "さとう じろう", default);
        // An unknown kind makes the batch exit 1 before any PDF is written.
        Assert.Equal(1, _h.Run("--export-batch", _h.Out("typo"), "--kinds", "foo").Code);
        Assert.Empty(Directory.GetFiles(_h.Out("typo"), "*.pdf", SearchOption.AllDirectories));
        // One kind is given by its Japanese label and one by its name; both come back as names in
        // Kinds.
        var (code, _) = _h.Run("--export-batch", _h.Out("batch"), "--kinds", "差分レポート,MonthlyDeepReportPdf", "--year", "2025");

        var r = Json(_h.Out("batch/batch-summary.json"));
        // Three customers, one without a birth date, leave two targets; two targets × two kinds =
        // 4 files.
        Assert.Equal((0, "3|2|1|4|0"), (code, Of(r, "CustomerCount", "TargetCount", "SkippedCount", "GeneratedCount", "ErrorCount")));
        Assert.Equal(["DiffReportPdf", "MonthlyDeepReportPdf"], r.GetProperty("Kinds").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("佐藤 次郎", r.GetProperty("SkippedNames")[0].GetString());
        var written = r.GetProperty("Generated").EnumerateArray().Select(e => (Name: V(e, "DisplayName"), Path: V(e, "OutputPath"))).ToList();
        Assert.Equal(["掲示 太郎", "掲示 太郎", "掲示 花子", "掲示 花子"], written.Select(w => w.Name).Order());
        // Each name is matched without spaces, because the text read back has none.
        Assert.All(written, w => Assert.Contains(w.Name.Replace(" ", ""), PdfText(w.Path)));
        // These customers have no earlier reading, so each diff report starts from this one.
        Assert.All(written.Where(w => w.Path.EndsWith("_差分レポート.pdf")), w => Assert.Contains("前回の鑑定日—（今回が起点）", PdfText(w.Path)));
        // Both monthly reports carry the current month in their file names, under the year 2025
        // given.
        Assert.Equal(2, written.Count(w => w.Path.Contains($"月間深掘りレポート_2025年{DateTime.Now.Month}月")));
    }
}
