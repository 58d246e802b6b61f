// Each shell command run as its screen runs it (bound properties set, then XxxCommand) on the shell
// App.ConfigureServices builds, the result read back. The licence stays in force: after the trial's
// gate a test sets IsActivated = true, as App's --social-test and --verify-compat modes do.
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using Microsoft.Extensions.DependencyInjection;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Desktop;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Presentation.ViewModels;
using NumerologyPro.Rulesets;
using UglyToad.PdfPig;

namespace NumerologyPro.Tests;

/// <summary>
/// Drives the shell view model the way its screens do: bound properties are set, an XxxCommand is
/// executed, and the test then checks status text, collections, written files or stored records.
/// Each test gets its own ShellHarness and temporary folder. The constructor reads Shell, which
/// builds the container on first use, and then fills the intake with 山田 花子, so every test starts
/// with a chart subject. Most tests first show the trial refusing a feature with the Gate message
/// and changing nothing, then call Activate and check the full result. The "app" collection runs
/// these tests alone because the harness changes process-wide environment variables.
/// </summary>
[Collection("app")]
public sealed class ShellCommandTests : IDisposable
{
    /// <summary>
    /// Mode label expected inside the parentheses of the polishing status messages once activated;
    /// the talk script and draft tests compare whole strings with it.
    /// </summary>
    private const string Offline = "オフライン整文（規則による整形）";
    /// <summary>
    /// Customer fields in the order Intake assigns them: display name, kana, romaji spelling, birth
    /// date as yyyy/MM/dd, gender label.
    /// </summary>
    private static readonly string[] Suzuki = ["鈴木 一郎", "すずき いちろう", "SUZUKI ICHIRO", "1979/11/23", "男"];
    private static readonly string[] Sakura = ["高橋 桜", "たかはし さくら", "TAKAHASHI SAKURA", "1992/11/30", "女"];
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh harness, temporary
    /// folder, database and JSON stores.
    /// </summary>
    private readonly ShellHarness _h = new();
    private readonly ShellViewModel _s;

    /// <summary>
    /// Reading Shell here builds the provider, so later Get calls and the shell share the same
    /// singletons and database.
    /// </summary>
    public ShellCommandTests()
    {
        _s = _h.Shell;
        Hanako();
    }

    /// <summary>
    /// Lets the harness stop any started App, restore HOME and NUMEROLOGY_PRO_DATA_DIR and remove
    /// the temporary folder after each test.
    /// </summary>
    public void Dispose() => _h.Dispose();

    // 1985/03/09 (in the trial's window): 35/8; YAMADA HANAKO 18+23 = 41/5, vowels A×5+O = 11, consonants 30/3.
    private void Hanako() => Intake("山田 花子", "やまだ はなこ", "YAMADA HANAKO", "1985/03/09", "女");

    /// <summary>
    /// Fills the five intake fields in one tuple assignment from the positional values; fewer than
    /// five values throws IndexOutOfRangeException.
    /// </summary>
    private void Intake(params string[] p) =>
        (_s.IntakeDisplayName, _s.IntakeKana, _s.IntakeSpelling, _s.IntakeBirthDateText, _s.IntakeGenderText) = (p[0], p[1], p[2], p[3], p[4]);

    // Activation puts the first listed customer into the intake, so 花子 is entered again.
    private void Activate()
    {
        _s.IsActivated = true;
        // Without this the intake would hold the first listed customer, and the 35/8, 41/5 and 11
        // numbers asserted later for 花子 would not hold.
        Hanako();
    }

    /// <summary>
    /// Under the trial the create command is refused, so Register only stores a customer after
    /// Activate.
    /// </summary>
    private void Register(params string[] p)
    {
        Intake(p);
        _s.CreateCustomerCommand.Execute(null);
    }

    /// <summary>
    /// Resolves from the same provider the shell uses, so use cases and option objects see the
    /// shell's database and files.
    /// </summary>
    private T Get<T>() where T : notnull => _h.Provider.GetRequiredService<T>();
    private string Docs(string folder) => _h.Docs(folder);
    /// <summary>
    /// Reads the stored customers straight from the search use case, bypassing the shell's list,
    /// and blocks on Result. Names are sorted so insertion order does not matter.
    /// </summary>
    private IEnumerable<string> Stored() => Get<SearchCustomersUseCase>().ExecuteAsync(new("", 100, 0)).Result.Select(c => c.DisplayName).Order();
    /// <summary>
    /// Exact refusal text the trial shows for a feature; tests compare the whole message, so any
    /// wording change breaks them.
    /// </summary>
    private static string Gate(string f) => $"体験版では{f}はご利用いただけません。製品版（設定→ライセンス）でご利用ください。";
    /// <summary>
    /// Export statuses put the written path on their second line; a status with only one line
    /// throws here rather than returning a wrong path.
    /// </summary>
    private static string Written(string? status) => status!.Split('\n')[1];

    /// <summary>
    /// Joins every letter of every page with no separators. Contains checks therefore only match
    /// text that is laid out as one unbroken run.
    /// </summary>
    private static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Concat(pdf.GetPages().SelectMany(p => p.Letters).Select(l => l.Value));
    }

    /// <summary>
    /// The trial can still preview and export reports, but every PDF is marked 体験版, and AI
    /// polishing is refused without touching the editor.
    /// </summary>
    [Fact]
    public async Task ReadingReport_PreviewEachKind_PdfMarkedAsTrial_PolishGated()
    {
        // A compatibility preview needs a compatibility run first, so only the hint is shown.
        await _s.RefreshPreviewCommand.ExecuteAsync("compatibility");
        Assert.Equal("プレビューは鑑定実行後に表示できます。", _s.PreviewStatus);
        foreach (var kind in new[] { "composite", "summary", "annual", "business" })
        {
            await _s.RefreshPreviewCommand.ExecuteAsync(kind);
            Assert.Equal($"全{_s.PreviewPages.Count}ページ ／ デザイン: 和紙（紺×金・標準）（出力と同じ実ページ）", _s.PreviewStatus);
            // Latin1 maps each byte to one char, so the 0x89 of the PNG signature survives the
            // comparison.
            Assert.All(_s.PreviewPages, p => Assert.Equal("\x89PNG", Encoding.Latin1.GetString(p, 0, 4)));
        }
        // The export lands in the picker folder that the harness sets to Out("out"), and the
        // folder is remembered as LastPdfFolder in app-state.json.
        await _s.ExportPdfReportCommand.ExecuteAsync("summary");
        var pdf = Written(_s.PdfStatusMessage);
        Assert.Equal(("要約版鑑定書（PDF）を作成しました。", _h.Out("out"), _h.Out("out")),
            (_s.StatusMessage, Path.GetDirectoryName(pdf), new JsonAppStateStore(_h.P("app-state.json")).Load().LastPdfFolder));
        Assert.True(PdfText(pdf) is var text && text.Contains("山田") && text.Contains("体験版")); // marked by IsTrial
        var editor = _s.ReadingEditorText;
        await _s.PolishReadingTextCommand.ExecuteAsync(null);
        // Checking the editor text against the copy taken before the command shows the refusal
        // left it unchanged.
        Assert.Equal((Gate("AI文章仕上げ"), editor), (_s.StatusMessage, _s.ReadingEditorText));
    }

    /// <summary>
    /// Calendar, day-search, date-suggestion, mail, JSON and universal-calendar tools all run in
    /// the trial from the intake chart alone, with no stored customer.
    /// </summary>
    [Fact]
    public void PracticeTools_WorkOffTheChart()
    {
        _s.LuckyMonthText = "2025/03";
        _s.RefreshLuckyDaysCommand.Execute(null);
        // All 31 March days are listed in date order, so the list has no gaps or filtering.
        Assert.Equal(Enumerable.Range(1, 31).Select(d => new DateOnly(2025, 3, d)), _s.LuckyDays.Select(d => d.Date));
        (_s.NumberDayQuery, _s.NumberDayMonths) = ("10", "2");
        _s.LookupNumberDaysCommand.Execute(null);
        Assert.Equal("検索する数は 1〜9・11・22・33 のいずれかを入力してください。", _s.StatusMessage);
        _s.NumberDayQuery = "33";
        _s.LookupNumberDaysCommand.Execute(null);
        Assert.StartsWith("パーソナルデー33の日は今後2か月", _s.StatusMessage);
        _s.NumberDayQuery = "5";
        _s.LookupNumberDaysCommand.Execute(null);
        var today = DateOnly.FromDateTime(DateTime.Now);
        // The window runs from today up to the first day of the month two months on. For example,
        // today 2025/03/17 gives AddDays(1 − 17) = 2025/03/01, then AddMonths(2) = 2025/05/01, so
        // only dates 03/17 to 04/30 can match.
        Assert.All(_s.NumberDayResults, d => Assert.True(d.PersonalDayValue == 5 && d.Date >= today && d.Date < today.AddDays(1 - today.Day).AddMonths(2)));
        Assert.Equal($"パーソナルデー5の日は今後2か月で {_s.NumberDayResults.Count} 日あります。", _s.StatusMessage);

        (_s.EventType, _s.EventDays) = ("結婚・入籍", "30");
        _s.SuggestEventDatesCommand.Execute(null);
        // Thirty days means today through today + 29; today counts as the first day.
        Assert.All(_s.EventDateResults, e => Assert.InRange(e.Date, today, today.AddDays(29)));
        Assert.StartsWith("山田 花子様の「結婚・入籍」に向く日を、今後30日から上位15件提案しました", _s.EventDateStatus);
        _s.ExportTakujitsuPdfCommand.Execute(null);
        Assert.Contains("体験版", PdfText(Written(_s.TakujitsuPdfStatus)));
        _s.GenerateMailDraftCommand.Execute(null);
        Assert.Contains("\nライフパス 35/8・ディスティニー 41/5・ソウル 11\n", _s.MailDraftText);

        // The JSON export goes to Documents/NumerologyPro/Exports under the harness HOME, not to
        // the picker folder.
        _s.ExportChartJsonCommand.Execute(null);
        var json = Written(_s.JsonExportStatus);
        var root = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
        Assert.Equal(Docs("Exports"), Path.GetDirectoryName(json));
        Assert.Equal(["山田 花子", "1985-03-09", "35/8", "41/5", "11", "30/3"],
            new[] { "DisplayName", "BirthDate", "LifePath", "Expression", "SoulUrge", "Personality" }.Select(k => root.GetProperty(k).GetString()));
        // A five-digit year fails the yyyy/MM check here, while the lucky-day tool below falls
        // back silently instead of reporting it.
        _s.UniversalCalendarMonthText = "20255/03";
        _s.RefreshUniversalCalendarCommand.Execute(null);
        Assert.Equal("対象月は yyyy/MM の形式で入力してください。", _s.UniversalCalendarStatus);
        _s.LuckyMonthText = "20255/03";
        _s.RefreshLuckyDaysCommand.Execute(null);
        Assert.Equal((today.Year, today.Month), (_s.LuckyDays[0].Date.Year, _s.LuckyDays[0].Date.Month)); // the current month instead
        _s.UniversalCalendarMonthText = "2025/03";
        _s.RefreshUniversalCalendarCommand.Execute(null);
        Assert.StartsWith("2025年3月　世界年（UY）9／世界月（UM）12/3（", _s.UniversalCalendarStatus); // 2025 → 9; 9+3 = 12/3
        Assert.Contains("<svg", _s.UniversalCalendarSvg);
    }

    /// <summary>
    /// Appointments are refused in the trial. After activation they are listed latest date first,
    /// summed into revenue, reloaded at start and written to ICS for a date window.
    /// </summary>
    [Fact]
    public void Appointments_GatedInTrial_BookedCountedExported()
    {
        Assert.Equal("今月 0 件 / 今月売上 0 円　｜　通算 0 件 / 0 円　｜　今後の予約 0 件", _s.RevenueSummaryText);
        _s.AddAppointmentCommand.Execute(null);
        Assert.Equal(Gate("予約・売上の登録"), _s.StatusMessage);

        Activate();
        var today = DateTime.Today;
        // DateTime.Today has a 00:00 time, so the three bookings fall at midnight today, in three
        // days and in ten days.
        foreach (var (name, day, fee) in new[] { ("山田 花子", 0, "3000"), ("鈴木 一郎", 3, "5000"), ("田中 三郎", 10, "8000") })
        {
            (_s.NewAppointmentName, _s.NewAppointmentDate, _s.NewAppointmentFee) = (name, today.AddDays(day).ToString("yyyy'/'MM'/'dd HH:mm"), fee);
            _s.AddAppointmentCommand.Execute(null);
        }
        _s.NewAppointmentDate = "来週";
        _s.AddAppointmentCommand.Execute(null);
        Assert.Equal("予約日時は yyyy/MM/dd HH:mm 形式で入力してください。", _s.StatusMessage);
        Assert.Equal(["田中 三郎", "鈴木 一郎", "山田 花子"], _s.Appointments.Select(a => a.CustomerName));
        // The booking at today's midnight is already past and is the only one in the month and
        // overall totals; the two later ones count as upcoming.
        Assert.Equal("今月 1 件 / 今月売上 3,000 円　｜　通算 1 件 / 3,000 円　｜　今後の予約 2 件", _s.RevenueSummaryText);
        // A second shell built from the same provider reads the three bookings back from storage,
        // which shows they were persisted.
        Assert.Equal(3, ActivatorUtilities.CreateInstance<ShellViewModel>(_h.Provider).Appointments.Count); // listed at the next start

        (_s.IcsFromDateText, _s.IcsDaysText) = (today.ToString("yyyy'-'MM'-'dd"), "7");
        // The window starts today and spans seven days.
        _s.ExportAppointmentsIcsCommand.Execute(null);
        var ics = Written(_s.IcsExportStatus);
        Assert.Equal(2, Regex.Count(File.ReadAllText(ics), "BEGIN:VEVENT")); // the tenth day lies outside the seven
        Assert.Contains("SUMMARY:山田 花子 様 鑑定（対面鑑定）", File.ReadAllLines(ics));
    }

    /// <summary>
    /// Covers the customer lifecycle: trial refusals, validation, registration, notes, reading
    /// history, a cancelled delete and a confirmed delete.
    /// </summary>
    [Fact]
    public async Task Customers_Register_Note_History_Delete()
    {
        _s.CreateCustomerCommand.Execute(null);
        Assert.Equal(Gate("顧客の登録"), _s.StatusMessage);
        _s.SaveCustomerNoteCommand.Execute(null);
        // In the trial the list holds only the built-in sample customer, and the note command is
        // refused as well.
        Assert.Equal((Gate("鑑定カルテの保存"), "C-SAMPLE"), (_s.StatusMessage, _s.Customers.Single().CustomerId));

        Activate();
        // Month 13 and day 40 fail the date parse, so nothing is stored.
        Register("誤記 太郎", "ごき たろう", "GOKI TARO", "1985/13/40", "男");
        Assert.Equal("生年月日は yyyy/MM/dd 形式で入力してください。", _s.StatusMessage);
        Register(Sakura);
        Register(Suzuki);
        var suzuki = _s.SelectedCustomer!;
        // The newly registered customer becomes the selection and heads both the customer list and
        // the group member list.
        Assert.Equal(("顧客「鈴木 一郎」を登録しました。", suzuki, suzuki), (_s.StatusMessage, _s.Customers[0], _s.GroupMembers[0].Customer));
        // The database holds only the two registered customers; the trial sample is not among
        // them.
        Assert.Equal(["鈴木 一郎", "高橋 桜"], Stored());

        _s.CustomerNote = "次回は転職の相談";
        _s.SaveCustomerNoteCommand.Execute(null);
        Assert.StartsWith("鈴木 一郎様のカルテメモを保存しました（", _s.ReadingHistoryStatus);
        Assert.Equal("次回は転職の相談", new JsonCustomerNoteStore(_h.P("customer-notes.json")).Load(suzuki.CustomerId));
        await _s.ExecuteReadingCommand.ExecuteAsync(null);
        _s.SelectedCustomer = _s.Customers[1];
        // Switching away and back makes the shell reload the history and note for the customer, so
        // these come from storage, not leftover fields.
        _s.SelectedCustomer = suzuki;
        Assert.Equal(("総合鑑定", "ピタゴラス式標準"), (_s.ReadingHistory.Single().Theme, _s.ReadingHistory.Single().RuleSetName));
        Assert.Equal(("鈴木 一郎様の鑑定履歴 1 件。メモは「カルテを保存」で保存されます。", "次回は転職の相談"), (_s.ReadingHistoryStatus, _s.CustomerNote));

        // The confirmation dialog is asked both times; a false answer leaves the customer in
        // place, which is why two prompts are counted below.
        _h.Confirm.Answer = false;
        _s.DeleteSelectedCustomerCommand.Execute(null);
        Assert.Contains(suzuki, _s.Customers);
        _h.Confirm.Answer = true;
        _s.DeleteSelectedCustomerCommand.Execute(null);
        Assert.Equal(("顧客「鈴木 一郎」を削除しました。", 2), (_s.StatusMessage, _h.Confirm.Asked.Count(t => t == "顧客の削除")));
        Assert.DoesNotContain(_s.GroupMembers, m => m.Customer == suzuki);
        Assert.Equal(["高橋 桜"], Stored());
        Assert.DoesNotContain(suzuki, _s.Customers);
        // The deleted customer's reading sessions are gone from the database as well.
        Assert.Empty(await Get<ListReadingSessionsUseCase>().ExecuteAsync(suzuki.CustomerId, 50));
    }

    /// <summary>
    /// Backups go only to a picked folder and carry a text header. A raw database copy is refused
    /// on restore, while a real backup brings back the earlier customer set at once.
    /// </summary>
    [Fact]
    public void Backup_ToThePickedFolder_RestoresTheEarlierCustomers_AndRefusesAStrangeFile()
    {
        Activate();
        Register(Suzuki);
        // A null folder from the picker means the user cancelled, and no file is written.
        _h.Picker.Folder = null;
        _s.CreateBackupCommand.Execute(null);
        Assert.Equal("バックアップを取り消しました。", _s.BackupStatus);
        _h.Picker.Folder = _h.Out("backups");
        _s.CreateBackupCommand.Execute(null);
        // The status ends with the backup path after the marker text.
        var file = _s.BackupStatus.Split("バックアップを作成しました：")[1];
        // The database key is a random one kept in database.key, not one made from the account and PC names.
        var key = Get<FortuneKit.Data.Sqlite.SqliteDataOptions>().DatabaseKey;
        Assert.Equal(File.ReadAllText(_h.P("database.key")), key);
        Assert.NotEqual(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName + "|" + Environment.MachineName + "|NumerologyPro"))), key);
        Assert.Equal((_h.Out("backups"), "NUMEROLOGY_BACKUP_V1"), (Path.GetDirectoryName(file), Encoding.ASCII.GetString(File.ReadAllBytes(file)[..20])));
        // Registering 桜 after the backup lets the restore show that later customers are dropped.
        Register(Sakura);

        _s.RestoreFilePath = _h.Out("plain.bak");
        // A plain copy of the database file lacks the backup header, so restore fails and leaves
        // both stored customers.
        File.WriteAllBytes(_s.RestoreFilePath, File.ReadAllBytes(Get<FortuneKit.Data.Sqlite.SqliteDataOptions>().DatabasePath));
        _s.RestoreBackupCommand.Execute(null);
        Assert.StartsWith("復元に失敗しました：", _s.BackupStatus);
        Assert.Equal(["鈴木 一郎", "高橋 桜"], Stored());
        _s.RestoreFilePath = file;
        _s.RestoreBackupCommand.Execute(null);
        Assert.Equal("バックアップから復元しました。再起動後に反映されます。", _s.BackupStatus);
        // Although the message mentions a restart, Stored already reads the restored data.
        Assert.Equal(["鈴木 一郎"], Stored());
    }

    /// <summary>
    /// CSV import and export are refused in the trial without asking the picker. Activated, the
    /// shell imports from the picked folder, skips rows with bad dates, exports to Exports and
    /// raises cycle alerts for imported customers.
    /// </summary>
    [Fact]
    public void CustomerCsv_GatedInTrial_Imported_Exported()
    {
        _s.ExportCustomersCsvCommand.Execute(null);
        Assert.Equal(Gate("顧客CSVの書き出し"), _s.StatusMessage);
        _s.ImportCustomersCsvCommand.Execute(null);
        Assert.Equal((Gate("顧客CSVの取り込み"), 0), (_s.StatusMessage, _h.Picker.Asked.Count));

        Activate();
        var csv = Path.Combine(Directory.CreateDirectory(_h.Picker.Folder = _h.Out("csv")).FullName, "customers_in.csv");
        // Input mixes a quoted name containing a comma, an unpadded date, 男性, a blank line, a
        // hyphenated date and the unparseable date いつか. Only the last row counts as skipped; the
        // blank line is not counted.
        File.WriteAllText(csv, "氏名,かな,生年月日,性別\n\"田中, 二郎\",たなか じろう,1979/8/1,男性\n\n高橋 桜,たかはし さくら,1992-11-30,女\n日付なし,ひづけなし,いつか,女\n");
        _s.ImportCustomersCsvCommand.Execute(null);
        Assert.Equal($"CSVから 2 件を取り込みました（スキップ 1 件）。\n取り込み元: {csv}", _s.CsvStatus);
        // Imported customers head the list, the later row first, with 男性 shown as 男.
        Assert.Equal([("高橋 桜", new DateOnly(1992, 11, 30), "女"), ("田中, 二郎", new DateOnly(1979, 8, 1), "男")],
            _s.Customers.Take(2).Select(c => (c.DisplayName, c.BirthDate, c.GenderLabel)));
        Assert.Equal(["田中, 二郎", "高橋 桜"], Stored());
        Assert.Contains(_s.GroupMembers, m => m.DisplayName == "高橋 桜");

        _s.ExportCustomersCsvCommand.Execute(null);
        var written = Written(_s.CsvStatus);
        var rows = File.ReadAllLines(written);
        Assert.Equal(Docs("Exports"), Path.GetDirectoryName(written));
        // Export adds a 直近テーマ column, writes one row per listed customer plus the header, quotes
        // the comma name, zero-pads the date and writes 未実行 when there is no reading.
        Assert.Equal(("氏名,かな,生年月日,性別,直近テーマ", _s.Customers.Count + 1), (rows[0], rows.Length));
        Assert.Contains("\"田中, 二郎\",たなか じろう,1979/08/01,男,未実行", rows);

        // Born on 1 January and a day whose digits make this year's personal year 1 (節目の年): the year alert shows beside the month one.
        var next = Path.Combine(_h.Picker.Folder, "customers_next.csv");
        // The day is chosen so that month 1 + day + this year's digit sum reduces to 1. For 2025
        // the digits sum to 9, 9 % 9 = 0, so the day is 09 and 1+9+9 = 19 → 1. For 2026 the sum is
        // 10, 10 % 9 = 1, so the day is 08 and 1+8+10 = 19 → 1.
        File.WriteAllText(next, $"氏名,かな,生年月日\n節目 一子,ふしめ かずこ,1990/01/0{9 - DateTime.Now.Year.ToString().Sum(c => c - '0') % 9}\n");
        // This file now has the later write time of the two CSV files in the picked folder; the
        // alerts below show it was the one imported.
        File.SetLastWriteTime(next, DateTime.Now.AddMinutes(1));
        _s.ImportCustomersCsvCommand.Execute(null);
        var alerts = _s.CycleAlerts.Where(a => a.DisplayName == "節目 一子").Select(a => a.Headline).ToList();
        // Two alerts for the one customer, with the year alert second.
        Assert.Equal(2, alerts.Count);
        Assert.Matches(@"^今年はパーソナルイヤー \d+/1（節目の年）$", alerts[1]);
    }

    /// <summary>
    /// Both compatibility modes are refused in the trial. Activated, a one-to-one run moves to its
    /// screen and enables the preview, and a group needs at least two members.
    /// </summary>
    [Fact]
    public async Task Compatibility_OneToOne_AndGroupOfThree()
    {
        _s.ExecuteCompatibilityCommand.Execute(null);
        Assert.Equal(Gate("相性鑑定"), _s.StatusMessage);
        _s.ComputeGroupCompatibilityCommand.Execute(null);
        Assert.Equal((Gate("グループ相性"), true), (_s.StatusMessage, _s.LastCompatibility is null));

        Activate();
        Register(Suzuki);
        Register(Sakura);
        Register("田中 二郎", "たなか じろう", "TANAKA JIRO", "1979/08/01", "男");
        // Register left the last customer in the intake, so 花子 is entered again as side A.
        Hanako();
        _s.SelectedCompatibilityCustomerB = _s.Customers.Single(c => c.DisplayName == "鈴木 一郎");
        _s.ExecuteCompatibilityCommand.Execute(null);
        Assert.Equal(("山田 花子 × 鈴木 一郎 の相性を計算しました。", AppScreen.Compatibility), (_s.StatusMessage, _s.SelectedScreen));
        await _s.RefreshPreviewCommand.ExecuteAsync("compatibility");
        Assert.NotEmpty(_s.PreviewPages);

        string[] trio = ["鈴木 一郎", "高橋 桜", "田中 二郎"];
        _s.GroupMembers[0].IsSelected = true;
        // One selected member is too few, so only the group summary reports it.
        _s.ComputeGroupCompatibilityCommand.Execute(null);
        Assert.Equal("メンバーを2名以上選んでください。", _s.GroupSummary);
        foreach (var m in _s.GroupMembers.Where(m => trio.Contains(m.DisplayName))) m.IsSelected = true;
        _s.ComputeGroupCompatibilityCommand.Execute(null);
        // Three pairs is C(3,2), so exactly the trio is selected, which includes the earlier first
        // member.
        Assert.Equal(("3 名のグループ相性を計算しました。", 3), (_s.StatusMessage, _s.GroupPairs.Count));
        Assert.All(_s.GroupPairs, p => Assert.True(trio.Contains(p.NameA) && trio.Contains(p.NameB) && p.NameA != p.NameB));
    }

    /// <summary>
    /// Naming candidates are scored in personal and business modes, and a rename is compared
    /// against the current chart.
    /// </summary>
    [Fact]
    public void Naming_BothModes_AndRename()
    {
        // Input holding only a separator and a newline yields no candidates.
        _s.NamingInput = "、\n";
        _s.EvaluateNamingCommand.Execute(null);
        Assert.Equal("候補を1行に1つ入力してください（ローマ字）。", _s.NamingStatus);
        // REN 9+5+5 = 19/1 meets the target and leads; HIKARU 8+9+2+1+9+3 = 32/5; AOI 1+6+9 = 16/7.
        (_s.NamingInput, _s.NamingTargetNumber) = ("HIKARU\nAOI、REN", "1");
        _s.EvaluateNamingCommand.Execute(null);
        Assert.Equal(["19/1", "32/5", "16/7"], _s.NamingResults.Select(r => r.Expression.Label));
        Assert.Equal("3 件の名前候補を評価しました（本人ライフパス35/8との調和を判定）。 目標ナンバー1 と一致する候補を上位に表示。", _s.NamingStatus);
        // SAKURA 1+1+2+3+9+1 = 17/8; MOON LAB 4+6+6+5+3+1+2 = 27/9.
        (_s.NamingMode, _s.NamingInput) = (_s.NamingModeOptions[1], "MOON LAB\nSAKURA");
        _s.EvaluateNamingCommand.Execute(null);
        Assert.Equal(["17/8", "27/9"], _s.NamingResults.Select(r => r.Expression.Label));
        Assert.Equal("2 件のビジネス候補を評価しました。", _s.NamingStatus);

        // YAMADA HIKARI: 18 + (8+9+2+1+9+9 = 38) = 56/11, a master number gained.
        _s.RenameInput = "YAMADA HIKARI";
        _s.SimulateRenameCommand.Execute(null);
        Assert.Equal(new NameComparisonRow("ディスティニー（社会での表現）", "41/5", "56/11", "マスターナンバー11を獲得"), _s.RenameRows[0]);
        // The status quotes the chart's normalized spelling, the new spelling without its space,
        // and the score and verdict.
        Assert.StartsWith($"「{_s.LastChart!.NormalizedSpelling}」→「YAMADAHIKARI」の比較（推奨度 {_s.RenameScore}／{_s.RenameVerdict}）。", _s.RenameStatus);
    }

    /// <summary>
    /// The talk script works in the trial, while the AI features are refused and leave the texts
    /// unchanged. Once activated, the offline polisher handles them and the assistant answers with
    /// guidance.
    /// </summary>
    [Fact]
    public async Task TalkScriptAndAi_GatedInTrial_OfflineWhenActivated()
    {
        _s.GenerateTalkScriptCommand.Execute(null);
        Assert.StartsWith("山田 花子様の台本を生成しました（テーマ: 総合鑑定）。", _s.TalkScriptStatus);
        var (script, editor) = (_s.TalkScriptText, _s.ReadingEditorText);
        await _s.PolishTalkScriptCommand.ExecuteAsync(null);
        Assert.Equal(Gate("AIによるトーク整え"), _s.StatusMessage);
        await _s.GenerateAiDraftCommand.ExecuteAsync(null);
        Assert.Equal(Gate("AI下書き生成"), _s.StatusMessage);
        await _s.AskLearningQuestionCommand.ExecuteAsync(_s.LearningFaqRows[0].Question);
        // The refused question adds nothing to the chat, which still holds one message.
        Assert.Equal((Gate("AIアシスタント"), script, editor, 1), (_s.StatusMessage, _s.TalkScriptText, _s.ReadingEditorText, _s.ChatMessages.Count));
        await _s.GenerateSocialPostCommand.ExecuteAsync(null);
        // The social post uses its own wording and leaves the draft null.
        Assert.Equal(("SNS投稿文の作成は製品版の機能です。", null), (_s.SocialPostStatus, _s.SocialPostDraftText));

        Activate();
        // An emptied script makes polishing ask for a script to be generated first.
        _s.TalkScriptText = "";
        await _s.PolishTalkScriptCommand.ExecuteAsync(null);
        Assert.Equal("先に「台本を生成」を押してください。", _s.TalkScriptStatus);
        _s.GenerateTalkScriptCommand.Execute(null);
        await _s.PolishTalkScriptCommand.ExecuteAsync(null);
        // The offline polisher adds its trailer to the end of the text, which identifies polished
        // output.
        Assert.Equal(($"AIで台本を整えました（{Offline}）。", true), (_s.TalkScriptStatus, _s.TalkScriptText.EndsWith(NumerologyAppPlatform.OfflinePolisherTrailer)));
        await _s.GenerateAiDraftCommand.ExecuteAsync(null);
        Assert.Equal(($"AIで鑑定文の下書きを生成しました（{Offline}）。納品前に内容をご確認ください。", true),
            (_s.StatusMessage, _s.ReadingEditorText.EndsWith(NumerologyAppPlatform.OfflinePolisherTrailer)));

        // A listed learning question brings its Q&A into the assistant's grounding; another does not.
        var prompt = typeof(ShellViewModel).GetMethod("BuildAssistantSystemPrompt", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var faq = _s.LearningFaqRows[0];
        await _s.AskLearningQuestionCommand.ExecuteAsync(faq.Question);
        Assert.Equal((true, AppScreen.AiAssistant), (_s.IsLearningMode, _s.SelectedScreen));
        // With no chat service, each question is answered with the unavailable-service guidance.
        Assert.Equal([faq.Question, NumerologyAppPlatform.ChatUnavailableGuidance], _s.ChatMessages.TakeLast(2).Select(m => m.Text));
        Assert.Contains($"・Q.{faq.Question} → {faq.Answer}", (string)prompt.Invoke(_s, [faq.Question])!);
        await _s.AskLearningQuestionCommand.ExecuteAsync("こんにちは");
        // ^2 is the second-to-last message, the user's question before the guidance reply.
        Assert.Equal("こんにちは", _s.ChatMessages[^2].Text);
        Assert.DoesNotContain("【学習Q&A", (string)prompt.Invoke(_s, ["こんにちは"])!);
    }

    /// <summary>
    /// Looks up angel numbers, exports the reading as plain text and RTF, and shows a user rule set
    /// being refused in the trial and then saved and applied.
    /// </summary>
    [Fact]
    public void AngelNumbers_OfficeText_UserRuleSet()
    {
        _s.AngelQuery = "777";
        _s.LookupAngelNumberCommand.Execute(null);
        Assert.StartsWith("777（順調・幸運）\n歩んできた道が正しい", _s.AngelResult);
        _s.AngelQuery = "1000";
        _s.LookupAngelNumberCommand.Execute(null);
        Assert.StartsWith("「1000」は辞典に未収録です。", _s.AngelResult);

        // Plain text uses CRLF line ends and goes to Documents/NumerologyPro/Exports.
        _s.ExportOfficeTextCommand.Execute("plain");
        var txt = Written(_s.OfficeTextExportStatus);
        Assert.Equal((Docs("Exports"), "テキスト形式で鑑定書を書き出しました。"), (Path.GetDirectoryName(txt), _s.StatusMessage));
        Assert.StartsWith("数秘術 鑑定書\r\n==============================\r\nお名前：山田 花子 様\r\n鑑定テーマ：総合鑑定\r\n", File.ReadAllText(txt));
        _s.ExportOfficeTextCommand.Execute("rtf");
        var rtf = Written(_s.OfficeTextExportStatus);
        Assert.True(File.ReadAllText(rtf, Encoding.ASCII) is var r && r.StartsWith("{\\rtf1") && r.Contains(string.Concat("山田 花子 様".Select(c => c < 128 ? $"{c}" : $"\\u{(short)c}?"))));

        _s.SaveUserRuleSetCommand.Execute(null);
        // The refused save writes no user-ruleset.json.
        Assert.Equal((Gate("ユーザー定義流派の保存"), false), (_s.StatusMessage, File.Exists(_h.P("user-ruleset.json"))));
        Activate();
        (_s.UserLetterMap, _s.UserMasterNumber) = (_s.UserLetterMapOptions[1], _s.UserMasterNumberOptions[2]);
        _s.SaveUserRuleSetCommand.Execute(null);
        var saved = new JsonUserRuleSetStore(_h.P("user-ruleset.json")).Load()!;
        Assert.Equal((LetterMapMode.Chaldean, MasterNumberMode.ReduceAll, LifePathMethod.DigitSumAll), (saved.LetterMap, saved.MasterNumber, saved.LifePath));
        // Selecting the user-defined rule set recomputes the chart at once.
        _s.SelectedRuleSetId = RuleSetIds.UserDefined;
        Assert.Equal("12/3", _s.LastChart!.SoulUrge.Label); // Chaldean vowels A×5 + O 7
    }

    /// <summary>
    /// The premium batch produces the default kinds for every stored customer with a valid birth
    /// date, and rejects an unknown kind name.
    /// </summary>
    [Fact]
    public async Task PremiumBatch_DefaultKindsForEachStoredCustomer()
    {
        // The default kinds text is kept so it can be restored after the failing run below.
        var kinds = _s.PremiumBatchKindsText;
        // Before activation no stored customer has a usable birth date, so nothing is produced.
        await _s.RunPremiumBatchCommand.ExecuteAsync(null);
        Assert.Equal("対象0件でした（有効な生年月日を持つ顧客が見つかりませんでした。スキップ0件）。", _s.PremiumBatchStatus);
        _s.PremiumBatchKindsText = "目次";
        await _s.RunPremiumBatchCommand.ExecuteAsync(null);
        Assert.StartsWith("一括量産に失敗しました: 不明な帳票の種類です: 目次", _s.PremiumBatchStatus);

        Activate();
        Register(Suzuki);
        Register(Sakura);
        (_s.PremiumBatchKindsText, _s.PremiumBatchYearText) = (kinds, "2026");
        await _s.RunPremiumBatchCommand.ExecuteAsync(null);
        var root = _s.PremiumBatchStatus.Split("出力先: ")[1];
        // Six files for two customers means three kinds each. Output goes to a subfolder of
        // Documents/NumerologyPro/PremiumBatch.
        Assert.Equal(($"生成6件・エラー0件・スキップ0件（対象2名）\n出力先: {root}", Docs("PremiumBatch")), (_s.PremiumBatchStatus, Path.GetDirectoryName(root)));
        // The annual planner file for 2026 is searched below the output root and must be unique.
        Assert.Contains("鈴木", PdfText(Directory.GetFiles(root, "鈴木*年間開運手帳_2026年.pdf", SearchOption.AllDirectories).Single()));
    }

    /// <summary>
    /// Every screen is reachable in the trial, and upgrading only opens manual activation.
    /// Activated, the sidebar lists all but two screens, and sub-screens highlight their parent
    /// entry.
    /// </summary>
    [Fact]
    public void Navigation_EveryScreen_TrialSidebar_Upgrade_ExitPresentation()
    {
        foreach (var screen in Enum.GetValues<AppScreen>())
        {
            _s.NavigateCommand.Execute(screen); // Premium allows every screen; the trial, usable without a licence, locks none
            // A screen title equal to the product name would mean the screen had no title of its
            // own.
            Assert.Equal((screen, false), (_s.SelectedScreen, _s.CurrentScreenTitle == _s.ProductName));
        }
        _s.NavigateCommand.Execute(AppScreen.CustomerManagement);
        Assert.Null(_s.SelectedNavItem); // not among the trial's four sidebar entries
        // Choosing a sidebar entry navigates as well; entry 2 of the trial sidebar is the reading
        // editor.
        _s.SelectedNavItem = _s.NavItems[2];
        Assert.Equal(AppScreen.ReadingTextEditor, _s.SelectedScreen);
        _s.UpgradeToProCommand.Execute(null);
        // Upgrading opens the activation screen and leaves IsActivated false.
        Assert.Equal((AppScreen.ManualActivation, "手動認証（オフライン認証）", false), (_s.SelectedScreen, _s.CurrentScreenTitle, _s.IsActivated));

        Activate();
        Assert.Equal(Enum.GetValues<AppScreen>().Length - 2, _s.NavItems.Count);
        foreach (var screen in Enum.GetValues<AppScreen>())
        {
            _s.NavigateCommand.Execute(screen);
            // These four screens have no sidebar entry of their own, so the entry of the screen
            // they belong to stays highlighted.
            var highlighted = screen switch
            {
                AppScreen.ChartDetails => AppScreen.ChartWorkbench,
                AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
                AppScreen.FirstRunDiagnostics or AppScreen.ManualActivation => AppScreen.Dashboard,
                _ => screen,
            };
            Assert.Equal((screen, highlighted), (_s.SelectedScreen, _s.SelectedNavItem!.Screen));
        }
        _s.ExitPresentationModeCommand.Execute(null);
        // Leaving presentation mode always lands on the live cockpit.
        Assert.Equal(AppScreen.LiveCockpit, _s.SelectedScreen);
    }
}
