/*
 * The exporters and stores App registers, each run as App's mode (or the shell's command) runs it
 * on made-up input, the output read back (PDF text through PdfPig, text files, ICS, JSON); the
 * database under a temporary NUMEROLOGY_PRO_DATA_DIR. 掲示 太郎 / KEIJI TARO / 1990-05-12 on
 * 2025-03-20: life path 27/9, personal year 5+3+9 = 17/8, first pinnacle 5+3 = 8 up to 36-9 = 27,
 * first challenge |5-3| = 2; his 35th birthday (2025-05-12) is the only follow-up event till June 20.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using NumerologyPro.Application.Learning;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Desktop;
using NumerologyPro.Pdf;
using NumerologyPro.Rulesets;
using NumerologyPro.Text;
using UglyToad.PdfPig;

namespace NumerologyPro.Tests;

public sealed class ExportTests : IDisposable
{
    private static readonly BirthProfile Taro = new("掲示 太郎", "けいじ たろう", "KEIJI TARO", "", new(1990, 5, 12), Gender.Male);
    private static readonly DateOnly Ref = new(2025, 3, 20);

    private readonly string _dir = Directory.CreateTempSubdirectory("np-export-").FullName;
    private readonly NumerologyCalculationEngine _engine = new();
    private readonly ExecuteReadingUseCase _reading;

    public ExportTests()
    {
        var store = new JsonUserRuleSetStore(Path.Combine(_dir, "user-ruleset.json"));
        _reading = new ExecuteReadingUseCase(new DefaultRuleSetCatalog(store), store, _engine, new ProfessionalReadingTextGenerator());
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Out(string name) => Path.Combine(_dir, name);

    private static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Concat(pdf.GetPages().Select(p => string.Concat(p.Letters.Select(l => l.Value))));
    }

    /// <summary>App's repositories on the database NUMEROLOGY_PRO_DATA_DIR names, with 太郎, 花子 and 次郎 (no birth date) registered.</summary>
    private async Task<(ICustomerRepository Customers, IPracticeRepository Practice, IReadOnlyList<CustomerDto> All)> Database()
    {
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", Out("data"));
        var connections = new SqliteConnectionFactory(NumerologyAppPlatform.CreateDataOptions());
        var customers = new SqliteCustomerRepository(connections);
        await new InitializeCustomerStoreUseCase(customers).ExecuteAsync();
        foreach (var (name, kana, birth) in new[] { ("掲示 太郎", "けいじ たろう", Taro.BirthDate), ("掲示 花子", "けいじ はなこ", new DateOnly(1990, 8, 10)), ("佐藤 次郎", "さとう じろう", default) })
        {
            await new CreateCustomerUseCase(customers).ExecuteAsync(new(name, kana, birth, null, Gender.Male, "", ""));
        }
        var practice = new SqlitePracticeRepository(connections);
        await new InitializePracticeStoreUseCase(practice).ExecuteAsync();
        return (customers, practice, await new SearchCustomersUseCase(customers).ExecuteAsync(new CustomerSearchQuery("", 500, 0)));
    }

    private static DateTimeOffset Local(int month, int day, int hour) => new(new DateTime(2025, month, day, hour, 0, 0, DateTimeKind.Local));

    [Fact]
    public void Diff_report_lists_the_changes_since_the_previous_reading_and_ahead()
    {
        // --export-diff-pdf DIR --from 2024-12-01, "now" fixed at 2025-03-20.
        var chart = _reading.ComputeChart(Taro, "STANDARD_JP", Ref);
        var since = NumerologyChangeTimelineBuilder.Build(_engine, chart, new(2024, 12, 1), Ref);
        var timeline = NumerologyChangeTimelineBuilder.Build(_engine, chart, Ref, Ref.AddMonths(6));
        var result = new DiffReportPdfExporter().Export(new DiffReportPdfRequest(
            Taro.DisplayName, new(2024, 12, 1), Ref, true, since, timeline, "パーソナルイヤー 17/8", Out("diff")));

        // 2025-01-01: personal year 17/8, universal year 9, personal month; then February's and March's months.
        var text = PdfText(result.OutputPath);
        Assert.Contains("前回の鑑定日2024年12月1日", text);
        Assert.Contains("前回からの変わり目5 件", text);
        Assert.Contains("パーソナルイヤーが17/8へ切り替わり", text);
        Assert.Contains($"これからの変わり目{timeline.Count} 件", text);
    }

    [Fact]
    public void Lecturer_kit_at_two_levels_masks_the_name_and_answers_from_the_chart()
    {
        var chart = _reading.ComputeChart(Taro, "STANDARD_JP", Ref);
        string Export(LecturerKitLevel level, out IReadOnlyList<LecturerKitStepDto> steps, out IReadOnlyList<LecturerKitQuizDto> quiz)
        {
            steps = LecturerKitContentBuilder.BuildSteps(chart, level);
            quiz = LecturerKitContentBuilder.BuildQuiz(chart, level);
            var r = new LecturerKitPdfExporter().Export(new("数秘術 講師キット", Taro.BirthDate, Taro.Gender, level, steps, [new("Q", "A")], quiz, Out("kit")));
            return PdfText(r.OutputPath);
        }

        var beginner = Export(LecturerKitLevel.Beginner, out var bSteps, out var bQuiz);
        Assert.Equal(new[] { 1, 2, 3, 6 }, bSteps.Select(s => s.Index));
        Assert.Equal(new[] { 1, 3 }, bSteps.Where(s => s.IsMasked).Select(s => s.Index));
        Assert.Equal(new[] { "27/9", "12/3", "17/8" }, bQuiz.Select(q => q.Answer));
        Assert.Contains("1990年5月12日生まれ・男性", beginner);
        Assert.DoesNotContain("KEIJI", beginner);

        var intermediate = Export(LecturerKitLevel.Intermediate, out var iSteps, out var iQuiz);
        Assert.Equal(7, iSteps.Count);
        Assert.Equal(4, iSteps.Count(s => s.IsMasked));
        Assert.Equal(new[] { "8（0歳〜27歳）", "2", "いいえ" }, iQuiz.Skip(3).Select(q => q.Answer));
        Assert.Contains("手順7", intermediate);
    }

    [Fact]
    public async Task Follow_up_centre_writes_a_letter_for_each_customer_with_a_change()
    {
        var (_, _, all) = await Database();
        var templates = new JsonMailTemplateStore(Out("mail-templates.json")).Load();

        // As --export-followup DIR --months 3 does, with today fixed at 2025-03-20.
        var skipped = all.Where(c => c.BirthDate == default).Select(c => c.DisplayName).ToList();
        string Fill(string t, string name) => t.Replace("{customerName}", name).Replace("{category}", "フォローセンターからのお便り");
        var letters = all.Where(c => c.BirthDate != default)
            .Select(c => (c, Events: NumerologyFollowUpDetector.Detect(_engine, c.CustomerId, c.DisplayName, c.BirthDate, c.Gender, Ref, 3)))
            .Where(x => x.Events.Count > 0)
            .Select(x => new FollowUpLetterInput(x.c.CustomerId, x.c.DisplayName, "パーソナルイヤー 17/8", x.Events,
                Fill(templates.Greeting, x.c.DisplayName), Fill(templates.Closing, x.c.DisplayName)))
            .ToList();
        var result = new FollowUpCenterPdfExporter().Export(new FollowUpCenterPdfRequest(
            Ref, Ref.AddMonths(3), 3, all.Count, letters, skipped, Fill(templates.Disclaimer, ""), Out("followup")));

        var birthday = Assert.Single(Assert.Single(letters).Events);
        Assert.Equal((new DateOnly(2025, 5, 12), "誕生日", "35歳の誕生日"), (birthday.Date, birthday.Kind, birthday.Title));
        Assert.Equal(2, result.PageCount);
        var text = PdfText(result.OutputPath);
        Assert.Contains("お便りの対象1 名（変わり目 1 件）", text);
        Assert.Contains("1 名（佐藤 次郎）", text);
        Assert.Contains("掲示 太郎 様へのお便り", text);
        Assert.Contains("数秘術の鑑定「フォローセンターからのお便り」", text);
    }

    [Fact]
    public async Task Prep_sheet_for_a_date_gathers_each_appointments_customer_session_and_note()
    {
        var (customers, practice, register) = await Database();
        var taro = register.Single(c => c.DisplayName == "掲示 太郎");
        await new CreateReadingSessionUseCase(customers).ExecuteAsync(new(taro.CustomerId, "STANDARD_JP", "仕事", "{}", "{}", "", "", ""));
        foreach (var (name, at) in new[] { ("掲示 太郎", Local(3, 20, 10)), ("新規 様", Local(3, 20, 14)), ("掲示 太郎", Local(3, 21, 10)) })
        {
            await new CreateAppointmentUseCase(practice).ExecuteAsync(new(name, at, 5000, "恋愛", "予約", ""));
        }
        var notes = new JsonCockpitNoteStore(Out("cockpit-notes.json"));
        notes.Append(taro.CustomerId, new(DateTimeOffset.Now, "仕事", 600, "転職の時期を気にされていた", "N-1"));

        // As --export-prepsheet DIR --date 2025-03-20 does.
        var day = (await new ListAppointmentsUseCase(practice).ExecuteAsync(2000)).Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == Ref).ToList();
        var entries = day.Select(a =>
        {
            var m = register.SingleOrDefault(c => c.DisplayName == a.CustomerName.Trim());
            var lookup = m is null ? null : new PrepSheetContentBuilder.CustomerLookup(m.CustomerId, m.DisplayName, HepburnRomanizer.ToRomaji(m.Kana), m.BirthDate, m.Gender);
            var session = m is null ? null : new ListReadingSessionsUseCase(customers).ExecuteAsync(m.CustomerId, 1).GetAwaiter().GetResult().FirstOrDefault();
            var note = m is null ? null : notes.Load(m.CustomerId).OrderByDescending(n => n.SavedAt).FirstOrDefault();
            return PrepSheetContentBuilder.Build(_engine, a, lookup, Ref, session, note);
        }).ToList();
        var result = new PrepSheetPdfExporter().Export(new PrepSheetPdfRequest(Ref, entries, Out("prep")));

        Assert.Equal(2, entries.Count);
        var mine = Assert.Single(entries, e => e.IsMatched).Facts;
        Assert.Contains(new ReadingLineDto("コアナンバー", "ライフパス", "27/9", NumberCatalog.Theme(9)), mine);
        Assert.Contains(mine, f => f.Label == "パーソナルイヤー" && f.Value == "17/8");
        Assert.Contains(mine, f => f.Group == "前回の鑑定" && f.Value == "仕事");
        var text = PdfText(result.OutputPath);
        Assert.Contains("予約 2 件", text);
        Assert.Contains("転職の時期を気にされていた", text);
        Assert.Contains("新規 様 様　（恋愛）※ 顧客台帳に同じお名前が見つかりません", text);
    }

    [Fact]
    public void Mail_draft_meets_its_length_and_its_pdf_carries_the_filled_templates()
    {
        var store = new JsonMailTemplateStore(Out("mail-templates.json"));
        store.Save(new MailTemplateSet { Greeting = "{customerName} 様　{category}のご鑑定です。" });

        // As --export-mail-draft DIR --chars 1600 --theme 恋愛運 does.
        var category = MailDraftBuilder.ResolveCategoryFromLoose("恋愛運");
        var reading = _reading.Execute(Taro, "STANDARD_JP", category.ReadingTheme).Text.DeliveryText;
        var draft = MailDraftBuilder.Build(reading, category.Id, 1600);
        var templates = store.Load();
        string Fill(string t) => t.Replace("{customerName}", Taro.DisplayName).Replace("{category}", category.Label);
        var result = new MailReadingPdfExporter().Export(new MailReadingPdfRequest(Taro.DisplayName, category.Label, 1600, draft.Text,
            Fill(templates.Greeting), Fill(templates.Closing), Fill(templates.Disclaimer), Out("mail")));

        Assert.Equal(("love", 1440, 1760), (category.Id, draft.LowerBound, draft.UpperBound));
        Assert.InRange(draft.CharCount, draft.LowerBound, draft.UpperBound);
        Assert.Equal("【総合所見（恋愛）】", draft.UsedHeadings[0]);
        Assert.StartsWith("【恋愛の深掘り①", draft.UsedHeadings[1]);
        Assert.DoesNotContain(draft.UsedHeadings, h => h.Contains("免責"));
        Assert.Equal(new MailTemplateSet().Closing, templates.Closing);
        var text = PdfText(result.OutputPath);
        Assert.Contains("掲示 太郎 様　恋愛のご鑑定です。", text);
        Assert.Contains($"{draft.CharCount}字（目安 1600字）", text);
    }

    [Fact]
    public void Text_report_is_written_as_rtf_printable_html_and_plain_text()
    {
        var lines = new List<ReadingLineDto> { new("コアナンバー", "ライフパス", "27/9", "探究と完成") };
        const string body = "【総合所見（総合鑑定）】\n鑑定の本文です。\n【むすび】\n<ご縁> & {感謝}";
        string Export(TextReportFormat format, out TextReportExportResult r)
        {
            r = new TextReportExporter().Export(new TextReportExportRequest(Taro.DisplayName, "総合鑑定", "ピタゴラス式標準", body, lines, Out("text"), format));
            Assert.Equal(new FileInfo(r.OutputPath).Length, r.BytesWritten);
            return File.ReadAllText(r.OutputPath);
        }

        // RTF (--format rtf, the shell's "rtf"): ASCII only; 掲 U+63B2 = \u25522?, 鑑 U+9451 = \u-27567? (signed).
        var rtf = Export(TextReportFormat.Rtf, out var rtfResult);
        Assert.StartsWith(@"{\rtf1\ansi", rtf);
        Assert.All(File.ReadAllBytes(rtfResult.OutputPath), b => Assert.True(b < 0x80));
        Assert.Contains(@"\u25522?", rtf);
        Assert.Contains(@"\u-27567?", rtf);
        Assert.Equal(Regex.Matches(rtf, @"(?<!\\)\{").Count, Regex.Matches(rtf, @"(?<!\\)\}").Count);
        var decoded = Regex.Replace(rtf, @"\\u(-?\d+)\?", m => ((char)(short)int.Parse(m.Groups[1].Value)).ToString());
        Assert.Contains("お名前：掲示 太郎 様", decoded);
        Assert.Contains(@"<ご縁> & \{感謝\}", decoded);
        Assert.Contains("・ライフパス：27/9（探究と完成）", decoded);

        // Printable HTML (App's default): escaped text, A4 page rule.
        var html = Export(TextReportFormat.HtmlPrint, out _);
        Assert.Contains("@page { size: A4;", html);
        Assert.Contains("&lt;ご縁&gt; &amp; {感謝}", html);
        Assert.Contains("<td>ライフパス</td><td>27/9</td>", html);

        // Plain text (the shell's other choice): UTF-8 with BOM, CRLF lines.
        var plain = Export(TextReportFormat.PlainText, out var plainResult);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(plainResult.OutputPath)[..3]);
        Assert.Contains("お名前：掲示 太郎 様\r\n鑑定テーマ：総合鑑定\r\n", plain);
        Assert.EndsWith(NumerologyBranding.DefaultProfile.Brand + "\r\n", plain);
    }

    [Fact]
    public async Task Ics_holds_the_appointments_of_the_span_as_rfc5545_events()
    {
        var (_, practice, _) = await Database();
        var book = new CreateAppointmentUseCase(practice);
        var longName = "掲示 太郎" + new string('長', 30);
        var first = await book.ExecuteAsync(new(longName, Local(3, 20, 10), 5000, "恋愛", "予約", "紹介; 再来, 2回目\\特記"));
        await book.ExecuteAsync(new("掲示 花子", Local(3, 26, 15), 8000, "", "予約", ""));
        await book.ExecuteAsync(new("掲示 次郎", Local(3, 27, 9), 5000, "仕事", "予約", ""));

        // As --export-ics DIR --from 2025-03-20 --days 7 does.
        var appointments = await new ListAppointmentsUseCase(practice).ExecuteAsync(5000);
        var result = new IcsExporter().Export(new IcsExportRequest(appointments, Ref, 7, Out("ics")));

        Assert.Equal(2, result.EventCount);
        var raw = File.ReadAllText(result.OutputPath);
        Assert.DoesNotMatch("[^\r]\n", raw);
        var physical = raw.Split("\r\n")[..^1];
        Assert.All(physical, l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75, l));
        Assert.Contains(physical, l => l.StartsWith(' '));
        var lines = raw.Replace("\r\n ", "").Split("\r\n");
        Assert.Equal(new[] { "BEGIN:VCALENDAR", "VERSION:2.0" }, lines[..2]);
        Assert.Contains($"UID:{first.AppointmentId}@numerology-pro", lines);
        Assert.Contains($"DTSTART:{Local(3, 20, 10).UtcDateTime:yyyyMMdd'T'HHmmss'Z'}", lines);
        Assert.Contains($"DTEND:{Local(3, 20, 11).UtcDateTime:yyyyMMdd'T'HHmmss'Z'}", lines);
        Assert.Contains($"SUMMARY:{longName} 様 鑑定（恋愛）", lines);
        Assert.Contains(@"DESCRIPTION:テーマ: 恋愛\n料金: 5\,000円\n状態: 予約\nメモ: 紹介\; 再来\, 2回目\\特記", lines);
        Assert.Single(lines, "SUMMARY:掲示 花子 様 鑑定");
    }

    [Fact]
    public async Task Premium_batch_makes_each_kind_for_each_customer_with_a_birth_date()
    {
        var (_, _, all) = await Database();

        // As --export-batch DIR --kinds 差分レポート,MonthlyDeepReportPdf --year 2025 does (today fixed at 2025-03-20).
        var kinds = PremiumBatchKinds.Parse("差分レポート,MonthlyDeepReportPdf");
        var selection = PremiumBatchPlanner.SelectTargets(all.Select(c => (c.CustomerId, c.DisplayName, c.Kana, c.BirthDate, c.Gender)), null);
        var written = new List<(string Name, string Path)>();
        foreach (var t in selection.Targets)
        {
            var folder = Out(Path.Combine("batch", t.DisplayName + "_" + t.CustomerId));
            var birth = new BirthProfile(t.DisplayName, t.Kana, HepburnRomanizer.ToRomaji(t.Kana), "", t.BirthDate, t.Gender);
            var chart = _reading.ComputeChart(birth, "STANDARD_JP", Ref);
            foreach (var kind in kinds)
            {
                written.Add((t.DisplayName, kind == PremiumBatchKind.DiffReportPdf
                    ? new DiffReportPdfExporter().Export(new DiffReportPdfRequest(t.DisplayName, Ref, Ref, HasPrevious: false, UpcomingEvents: [],
                        Timeline: NumerologyChangeTimelineBuilder.Build(_engine, chart, Ref, Ref.AddMonths(6)), CockpitSnapshot: "—", OutputDirectory: folder)).OutputPath
                    : new MonthlyDeepReportPdfExporter(_engine).Export(new MonthlyDeepReportPdfRequest(t.DisplayName, 2025, 3,
                        _reading.ComputeChart(birth, "STANDARD_JP", new(2025, 3, 1)), folder)).OutputPath));
            }
        }

        Assert.Equal(new[] { "佐藤 次郎" }, selection.SkippedNames);
        Assert.Equal(new[] { "掲示 太郎", "掲示 太郎", "掲示 花子", "掲示 花子" }, written.Select(w => w.Name).Order());
        Assert.All(written, w => Assert.Contains(w.Name, PdfText(w.Path)));
        Assert.All(written.Where(w => w.Path.EndsWith("_差分レポート.pdf")), w => Assert.Contains("前回の鑑定日—（今回が起点）", PdfText(w.Path)));
        Assert.Equal(2, written.Count(w => w.Path.Contains("月間深掘りレポート_2025年3月")));
    }

    [Fact]
    public void Cockpit_and_customer_notes_are_saved_edited_deleted_and_read_back()
    {
        var path = Out("notes/cockpit-notes.json");
        var cockpit = new JsonCockpitNoteStore(path);
        var at = new DateTimeOffset(2025, 3, 20, 10, 0, 0, TimeSpan.FromHours(9));
        cockpit.Append("C1", new(at, "恋愛", 125, "一", "N-1"));
        cockpit.Append("C1", new(at.AddMinutes(5), "仕事", 300, "二", "N-2"));
        cockpit.Append("C2", new(at, "総合鑑定", 0, "別", "N-3"));
        cockpit.Update("C1", new(at, "結婚", 125, "書き直し", "N-1"));
        cockpit.Delete("C1", "N-2");

        var reread = new JsonCockpitNoteStore(path);
        Assert.Equal(new[] { new CockpitNoteEntry(at, "結婚", 125, "書き直し", "N-1") }, reread.Load("C1"));
        Assert.Equal("別", Assert.Single(reread.Load("C2")).Text);
        Assert.Throws<KeyNotFoundException>(() => reread.Update("C2", new(at, "", 0, "x", "N-9")));

        var notesPath = Out("customer-notes.json");
        var notes = new JsonCustomerNoteStore(notesPath);
        notes.Save("C1", "初回");
        notes.Save("C1", "書き直し");
        notes.Save("C2", "消す");
        notes.Save("C2", "");
        Assert.Equal("書き直し", new JsonCustomerNoteStore(notesPath).Load("C1"));
        Assert.Equal("", new JsonCustomerNoteStore(notesPath).Load("C2"));
        Assert.Equal(new[] { "C1" }, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(notesPath))!.Keys);
    }

    [Fact]
    public void Kana_readings_become_passport_hepburn_for_the_batch_and_prep_sheet()
    {
        Assert.Equal("KEIJI TARO|INOUE KOJI|HOMMA SHIMPEI|HATTORI MATCHA|YUKI ONO|",
            string.Join("|", new[] { "けいじ たろう", "いのうえ こうじ", "ほんま しんぺい", "はっとり　まっちゃ", "ユウキ・オオノ", "abc" }.Select(HepburnRomanizer.ToRomaji)));
    }

    [Fact]
    public void Unknown_format_and_category_are_refused_without_output()
    {
        var r = new TextReportExporter().Export(new TextReportExportRequest("A", "総合", "標準", "本文", [], Out("bad"), (TextReportFormat)9));
        Assert.Equal(("", 0L), (r.OutputPath, r.BytesWritten));
        Assert.Equal("未対応の書き出し形式です: 9", r.Message);
        Assert.False(Directory.Exists(Out("bad")));
        Assert.Throws<ArgumentException>(() => MailDraftBuilder.Build("【総合所見】\n本文。", "fortune", 1600));
        // App's loose reading of --theme falls back to 総合 instead.
        Assert.Equal("general", MailDraftBuilder.ResolveCategoryFromLoose("占星術").Id);
    }

    [Fact]
    public void Empty_appointment_list_writes_no_calendar()
    {
        var empty = new IcsExporter().Export(new IcsExportRequest([], Ref, 30, Out("ics")));
        Assert.Equal(("", 0), (empty.OutputPath, empty.EventCount));
        Assert.Equal("2025/03/20から30日間に書き出す予約がありません。", empty.Message);
        Assert.False(Directory.Exists(Out("ics")));
    }

    [Fact]
    public void Missing_json_files_read_as_empty_and_a_damaged_one_is_not_overwritten()
    {
        Assert.Empty(new JsonCockpitNoteStore(Out("none/a.json")).Load("C1"));
        Assert.Equal("", new JsonCustomerNoteStore(Out("none/b.json")).Load("C1"));
        Assert.Equal(new MailTemplateSet(), new JsonMailTemplateStore(Out("none/c.json")).Load());
        Assert.False(Directory.Exists(Out("none")));

        var damaged = Out("cockpit-notes.json");
        File.WriteAllText(damaged, "{ \"C1\": [ {");
        var store = new JsonCockpitNoteStore(damaged);
        Assert.ThrowsAny<JsonException>(() => store.Append("C1", new(DateTimeOffset.Now, "", 0, "x", "N-1")));
        Assert.Equal("{ \"C1\": [ {", File.ReadAllText(damaged));
    }
}
