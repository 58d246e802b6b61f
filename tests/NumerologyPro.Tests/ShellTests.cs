/*
 * Runs the shell view model through a `ShellHarness`: filling the intake form and running a
 * reading, switching rule sets and editions, converting kana, reading the presenter's rows, SVGs
 * and report lines, and driving the full edition's child screens. Each test builds its own
 * harness, and the last test uses two harnesses in a row so that a saved report layout is read
 * back by a fresh shell. `PremiumReadingLibrary.Enabled` is static state shared by every test; the
 * last test sets it and then resets it in `finally`. The third test's empty premium deep dive
 * relies on that reset.
 */
using System.Xml.Linq;
using FortuneKit.Licensing;
using Microsoft.Extensions.DependencyInjection;
using NumerologyPro.Application.Readings;
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Presentation.ViewModels;
using NumerologyPro.Text.Library;

namespace NumerologyPro.Tests;

// Start-up chart of the trial sample, SATO TARO 1985/06/15 (Pythagorean): life path
// 1+9+8+5+0+6+1+5 = 35 → 8; destiny S1 A1 T2 O6 T2 A1 R9 O6 = 28 → 1; soul A+O+A+O = 14 → 5 and
// personality S+T+T+R = 14 → 5, both karmic debt 14; digit 1 three times (hidden passion), 3 4 5 7 8 absent.
[Collection("app")]
public class ShellTests
{
    /// <summary>
    /// Taken from the clock, so the monthly cycle, year series and lucky day checks follow the
    /// current date.
    /// </summary>
    private static readonly int Year = DateTime.Today.Year;

    [Fact]
    public async Task Reading_FromTheIntakeForm_FillsChartTextCyclesAndLuckyDays_AndRefusesBadDates()
    {
        using var h = new ShellHarness();
        var shell = h.Shell;
        // YAMADA HANAKO 1985/11/29: life path 1+9+8+5+1+1+2+9 = 36 → 9; destiny Y7 A1 M4 A1 D4 A1
        // H8 A1 N5 A1 K2 O6 = 41 → 5; soul (Y a consonant) A×5 + O = 11, a master number;
        // personality 7+4+4+8+5+2 = 30 → 3; birthday 29 → 11; maturity 9+5 = 14 → 5.
        shell.IntakeDisplayName = "山田 花子";
        shell.IntakeKana = "やまだ はなこ";
        shell.IntakeSpelling = "YAMADA HANAKO";
        shell.IntakeBirthDateText = "1985/11/29";
        shell.IntakeGenderText = "女";
        // The command is run directly with a null parameter, as a button without a command
        // parameter would run it.
        await shell.ExecuteReadingCommand.ExecuteAsync(null);

        var chart = shell.LastChart!;
        // Labels take the form "total/reduced", such as 36/9. A master number such as 11 keeps
        // just its own value.
        Assert.Equal(("山田 花子", "36/9", "41/5", "11", "30/3", "29/11", "14/5"),
            (chart.Input.DisplayName, chart.LifePath.Label, chart.Expression.Label, chart.SoulUrge.Label,
             chart.Personality.Label, chart.Birthday.Label, chart.Maturity.Label));
        Assert.Equal(("鑑定を実行しました。", AppScreen.ChartWorkbench), (shell.StatusMessage, shell.SelectedScreen));
        var sections = ReadingTextSections.Split(shell.PreviewText).ToList();
        Assert.StartsWith("【総合所見", sections[0].Heading);
        Assert.EndsWith("顧客管理は製品版の機能です。", shell.PreviewText); // the trial's footer
        // One cycle for each month of the current calendar year, labelled in the form "2025年3月".
        Assert.Equal(Enumerable.Range(1, 12).Select(m => $"{Year}年{m}月"), shell.MonthlyCycles!.Select(c => c.Period));
        // Twelve years that begin two years before the current one.
        Assert.Equal(Enumerable.Range(Year - 2, 12), shell.YearSeries!.Select(p => p.Year));
        // One lucky day entry for each day of the current month.
        Assert.Equal(DateTime.DaysInMonth(Year, DateTime.Today.Month), shell.LuckyDays.Count);

        // The out-of-range message already appears when the property is set, before any command
        // runs.
        shell.IntakeBirthDateText = "1990/05/12";
        Assert.Equal(TrialInputPolicy.OutOfRangeMessage, shell.StatusMessage);
        // Clearing the status shows that the command sets the message again on its own.
        shell.StatusMessage = "";
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        Assert.Equal(TrialInputPolicy.OutOfRangeMessage, shell.StatusMessage);
        // A refused date keeps the earlier chart as the same object.
        Assert.Same(chart, shell.LastChart);

        // Month 13 fails to parse, so the format message comes instead of the trial's range
        // message.
        shell.IntakeBirthDateText = "1985/13/40";
        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        Assert.Equal("生年月日は yyyy/MM/dd 形式で入力してください。", shell.StatusMessage);
        Assert.Same(chart, shell.LastChart);
    }

    [Fact]
    public void RuleSet_ChangeRecomputesTheChart_AndKanaConvertsToRomaji()
    {
        using var h = new ShellHarness();
        var shell = h.Shell;
        shell.IsActivated = true; // as App's --social-test does: the full rule set list (the licence itself refuses)
        shell.IntakeSpelling = "SATO TARO";
        shell.IntakeBirthDateText = "1985/06/15";
        // With activation, all 13 rule sets are offered.
        Assert.Equal(13, shell.RuleSets.Count);
        // Pythagorean destiny 28/1 for SATO TARO, as traced in the class comment.
        Assert.Equal("28/1", shell.LastChart!.Expression.Label);

        // Chaldean: S3 A1 T4 O7 T4 A1 R2 O7 = 29 → 11, kept as a master number.
        shell.SelectedRuleSetId = "CHALDEAN_REF";
        Assert.Equal(("29/11", "カルデア式参考"), (shell.LastChart!.Expression.Label, shell.Presenter!.RuleSetLabel));

        // Back in the trial only the first rule set stays, and the chart follows it.
        shell.IsActivated = false;
        // Deactivating drops the selected Chaldean set and falls back to the Pythagorean base, and
        // the chart is worked out again.
        Assert.Equal((1, RuleSetIds.PythagoreanBase, "28/1"), (shell.RuleSets.Count, shell.SelectedRuleSetId, shell.LastChart!.Expression.Label));

        // Passport Hepburn: long vowels dropped, n before m/b/p as M, a small tsu doubles (T before CH).
        Assert.Equal(["KEIJI TARO", "INOUE KOJI", "HOMMA SHIMPEI", "HATTORI MATCHA", "YUKI ONO"],
            new[] { "けいじ たろう", "いのうえ こうじ", "ほんま しんぺい", "はっとり　まっちゃ", "ユウキ・オオノ" }
                .Select(kana => { shell.IntakeKana = kana; shell.ConvertKanaToRomajiCommand.Execute(null); return shell.IntakeSpelling; }));
        // Hiragana and katakana can be mixed, one script per word.
        shell.IntakeKana = "ホンマ いのうえ";
        shell.ConvertKanaToRomajiCommand.Execute(null);
        Assert.Equal("HOMMA INOUE", shell.IntakeSpelling);
        // The converted spelling also updates the chart, and the chart's normalized spelling has
        // no space.
        Assert.Equal("HOMMAINOUE", shell.LastChart!.NormalizedSpelling);
        Assert.Contains("「HOMMA INOUE」", shell.StatusMessage);
        // Input that is not kana leaves the spelling as it was and only sets a prompt.
        shell.IntakeKana = "abc";
        shell.ConvertKanaToRomajiCommand.Execute(null);
        Assert.Equal(("HOMMA INOUE", "ふりがな（ひらがな・カタカナ）を入力してから変換してください。"), (shell.IntakeSpelling, shell.StatusMessage));
    }

    [Fact]
    public void Presenter_RowsSvgsAndReportLines_FollowTheComputedChart()
    {
        using var h = new ShellHarness();
        var shell = h.Shell;
        var p = shell.Presenter!;
        var chart = p.Chart;
        var engine = h.Provider.GetRequiredService<INumerologyCalculationEngine>();

        Assert.Equal("佐藤 太郎 様（1985/06/15・男性）", p.HeaderLine);
        // The first six core rows. 15/6 is the birthday 15 reduced to 6.
        Assert.Equal(["35/8", "28/1", "14/5", "14/5", "15/6", "9"], p.CoreNumberRows.Take(6).Select(r => r.NumberLabel));
        Assert.Equal("SATOTARO", string.Concat(p.LetterRows.Select(r => r.Letter)));
        Assert.Equal(("14", "14", "28"), (p.VowelSum, p.ConsonantSum, p.LetterTotal));
        // Counts for digits 1 to 9, taken from the letter values of SATOTARO (1,1,2,6,2,1,9,6): 1
        // three times, 2 twice, 6 twice and 9 once.
        Assert.Equal([3, 2, 0, 0, 0, 2, 0, 0, 1], p.DigitRows.Select(r => r.Count));
        // Each count is drawn as 60 units, so 3 gives 180, 2 gives 120 and 1 gives 60.
        Assert.Equal([180.0, 120, 0, 0, 0, 120, 0, 0, 60], p.DigitRows.Select(r => r.BarWidth));
        Assert.Equal((4, 4, 12, 12), (p.PinnacleRows.Count, p.ChallengeRows.Count, p.YearRows.Count, p.MonthRows.Count));
        // Exactly one pinnacle is marked as current.
        Assert.Single(p.PinnacleRows, r => r.IsCurrent);

        // Universal numbers for every day of December in the current year, used by the last
        // calendar SVG.
        var days = Enumerable.Range(1, DateTime.DaysInMonth(Year, 12))
            .Select(d => UniversalNumberCalculator.For(new DateOnly(Year, 12, d), chart.Profile)).ToList();
        var svgs = ChartSvgBuilder.BuildForReport(p, engine)
            .Concat(ChartSvgBuilder.Build(p))
            .Append(p.NumberWheelSvg)
            .Append(ChartSvgBuilder.DayCalendarSvg(LuckyDayCalculator.ForMonth(engine, chart, Year, 12), Year, 12))
            .Append(ChartSvgBuilder.UniversalCalendarSvg(days, Year, 12)).ToList();
        // The two builders together give 11 SVGs, and three more are appended.
        Assert.Equal(14, svgs.Count);
        // Each SVG must parse as XML, with an svg root in the SVG namespace and a viewBox
        // attribute.
        Assert.All(svgs.Select(svg => XDocument.Parse(svg).Root!), r => Assert.Equal(("{http://www.w3.org/2000/svg}svg", true),
            (r.Name.ToString(), r.Attribute("viewBox") is not null)));
        Assert.Contains("28/1", svgs[0]);

        var lines = ShellViewModel.BuildReportLines(chart, shell.MonthlyCycles!, shell.YearSeries!);
        // The first line reports the normalized spelling, its 8 letters and the rule set.
        Assert.Equal(("入力", "数秘用つづり", "SATOTARO", "8文字・ピタゴラス式"), (lines[0].Group, lines[0].Label, lines[0].Value, lines[0].Note));
        Assert.Equal("ソウル14・パーソナリティ14", lines.Single(l => l.Label == "カルミックデット").Value);
        Assert.Equal((12, 4, 4, 12, 12), (lines.Count(l => l.Group == "エッセンス"), lines.Count(l => l.Group == "ピナクル"),
            lines.Count(l => l.Group == "チャレンジ"), lines.Count(l => l.Group == "年運"), lines.Count(l => l.Group == "月運")));

        // Lifetime: every age 0–100 once under its pinnacle and once in the essence table; 4 × 4 domains.
        var lifetime = ShellViewModel.BuildLifetimeReportLines(chart, engine);
        Assert.Equal((101, 101, 16), (lifetime.Count(l => l.Group == "生涯ピナクル年運"),
            lifetime.Count(l => l.Group == "生涯エッセンス年表"), lifetime.Count(l => l.Group == "生涯ピナクル分野傾向")));
        // This holds while `PremiumReadingLibrary.Enabled` is false, which the last test restores
        // in its `finally`.
        Assert.Empty(ShellViewModel.BuildLifetimePremiumDeepDiveLines(chart)); // premium passages off
        Assert.NotEmpty(ShellViewModel.BuildCalculationGuideReportLines(chart));

        // A second chart is computed directly through the use case, without going through the
        // shell.
        var hanako = h.Provider.GetRequiredService<ExecuteReadingUseCase>()
            .Execute(new("山田 花子", "やまだ はなこ", "YAMADA HANAKO", null!, new(1985, 11, 29), FortuneKit.Domain.Gender.Female), RuleSetIds.PythagoreanBase, "相性鑑定").Chart;
        var compat = CompatibilityAnalyzer.Analyze(chart, hanako);
        var compatLines = ShellViewModel.BuildCompatibilityReportLines(chart, hanako, compat);
        // The expected count is a fixed 15 lines plus one line per theme and per finding, so it
        // follows whatever the analysis returns.
        Assert.Equal(14 + 1 + compat.Themes.Count + compat.Findings.Count, compatLines.Count);
        Assert.Equal($"{compat.TotalScore}点", compatLines.Single(l => l.Label == "総合スコア").Value);
    }

    [Fact]
    public async Task ChildScreens_WorkOnTheComputedChart()
    {
        // Sets the static flag for the premium deep dive check further down. The `finally` block
        // turns it off again for the other tests.
        PremiumReadingLibrary.Enabled = AppEdition.IsPremium; // as App sets it at start
        try
        {
            // Carries the saved layout file over from the first harness to the second.
            byte[] layout;
            using (var h = new ShellHarness())
            {
                var shell = h.Shell;
                shell.IsActivated = true; // these screens are the full edition's (the licence itself refuses)
                shell.IntakeDisplayName = "山田 花子";
                shell.IntakeSpelling = "YAMADA HANAKO";
                shell.IntakeBirthDateText = "1985/11/29";
                // A customer is created before the reading, so `SelectedCustomer` gives an id that
                // the cockpit notes store.
                shell.CreateCustomerCommand.Execute(null);
                await shell.ExecuteReadingCommand.ExecuteAsync(null);
                var id = shell.SelectedCustomer!.CustomerId;

                var cockpit = shell.LiveCockpit;
                Assert.Equal("山田 花子 様　ライフパス 36/9・ディスティニー 41/5・ソウル 11・パーソナリティ 30/3", cockpit.SummaryLine);
                cockpit.SelectThemeCommand.Execute("仕事");
                Assert.NotEmpty(cockpit.Sections);
                Assert.All(cockpit.Sections, s => Assert.Matches("仕事の深掘り|ディスティニー|ライフパス", s.Heading));
                cockpit.StartTimerCommand.Execute(null);
                // Starting the timer shows it as running from zero.
                Assert.Equal((true, "00:00"), (cockpit.IsTimerRunning, cockpit.ElapsedLabel));
                cockpit.NoteText = "転職の相談。来春に動く";
                cockpit.SaveNoteToHistoryCommand.Execute(null);
                Assert.Equal("転職の相談。来春に動く", Assert.Single(cockpit.NoteHistory).Text);
                // The note is written to the harness folder's `cockpit-notes.json`, tagged with
                // the customer's id.
                Assert.Contains(id, File.ReadAllText(h.P("cockpit-notes.json")));
                cockpit.SelectedNote = cockpit.NoteHistory[0];
                cockpit.DeleteSelectedNoteCommand.Execute(null);
                Assert.Empty(cockpit.NoteHistory);
                // Deleting asks for confirmation first, and the harness records the title of that
                // question.
                Assert.Equal("鑑定メモの削除", h.Confirm.Asked[^1]);

                var library = shell.Library;
                // The first category is "すべて", which holds every entry.
                Assert.Equal(("すべて", library.TotalCount), (library.Categories[0].DisplayName, library.Categories[0].Count));
                library.SelectedCategory = library.Categories.Single(c => c.Name == "相性ペア");
                Assert.Equal((library.SelectedCategory.Count, "相性ペア"), (library.HitCount, library.Entries[^1].Category));
                library.SelectedCategory = library.Categories[0];
                library.SearchText = "ライフパス9";
                // A search narrows the list to some entries, but not all of them.
                Assert.True(library.HitCount > 0 && library.HitCount < library.TotalCount);
                library.SearchText = "";
                library.RelatedOnly = true;
                // The related-only filter keeps just the entries linked to the current chart, here
                // including life path 9's love entry.
                Assert.Equal(library.RelatedCount, library.HitCount);
                Assert.Contains(library.Entries, e => e.Key == "lp-9-love");

                var show = shell.Presentation;
                Assert.Equal("山田 花子 様の核心数", show.Headline);
                show.SelectThemeCommand.Execute(PresentationTheme.ThisYearFortune);
                // The this-year theme changes the headline and shows three cards.
                Assert.Equal(($"{Year}年の運勢", 3), (show.Headline, show.Cards.Count));
                show.ShowScriptTabCommand.Execute(null);
                Assert.True(show.IsScriptTabSelected);
                Assert.NotEmpty(show.ScriptChapters);

                var mail = shell.MailReadingPack;
                mail.SelectedCategory = mail.Categories.Single(c => c.Id == "work");
                mail.TargetChars = 800;
                mail.GenerateDraftCommand.Execute(null);
                // Line breaks are not counted, so the length is measured on the body text alone.
                var chars = mail.BodyText.Replace("\n", "").Replace("\r", "").Length;
                // Within 10 percent of the 800-character target.
                Assert.InRange(chars, 720, 880);
                Assert.StartsWith($"本文 {chars}文字", mail.Status);
                mail.OutputFolder = h.P("mail");
                mail.ExportPdfCommand.Execute(null);
                // The second line of the status holds the exported PDF's path.
                var pdf = mail.Status.Split('\n')[1];
                // The file must begin with the PDF header.
                Assert.Equal("%PDF", File.ReadAllText(pdf)[..4]);

                // This passes only when `AppEdition.IsPremium` has turned the library on above.
                Assert.Contains(ShellViewModel.BuildLifetimePremiumDeepDiveLines(shell.LastChart!), l => l.Group == "生涯エッセンス深読み");
                var studio = shell.ReportStudio;
                studio.StandardChapters.Single(c => c.Key == "number-wheel").Enabled = false;
                studio.CustomChapterTitle = "ご相談への答え";
                studio.SaveCommand.Execute(null);
                Assert.Equal("鑑定書のレイアウトを保存しました。次のPDF出力から反映されます。", studio.Status);
                layout = File.ReadAllBytes(h.P("report-layout.json"));
            }

            // A new harness, into whose folder the saved layout is written before `ReportStudio`
            // is first read, so the studio loads it.
            using var next = new ShellHarness();
            File.WriteAllBytes(next.P("report-layout.json"), layout);
            var reread = next.Shell.ReportStudio;
            // Only the chapter switched off before saving stays disabled.
            Assert.Equal(["number-wheel"], reread.StandardChapters.Where(c => !c.Enabled).Select(c => c.Key));
            Assert.All(reread.LifetimeChapters, c => Assert.True(c.Enabled));
            // Only the title was set, so the custom body comes back empty.
            Assert.Equal(("ご相談への答え", ""), (reread.CustomChapterTitle, reread.CustomChapterBody));
        }
        finally
        {
            PremiumReadingLibrary.Enabled = false;
        }
    }
}
