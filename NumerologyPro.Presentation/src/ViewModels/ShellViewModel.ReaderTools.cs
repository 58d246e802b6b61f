/*
 * Partial shell view model that runs the reader's day-to-day tools off the most recent computed
 * chart (LastChart) and the loaded customer list: personal-day and event-date searches, mail and
 * talk-script drafts, AI rewriting, rename comparison, chart JSON and customer CSV exchange, cycle
 * alerts, reading history with notes, revenue totals and premium PDF and calendar output. Most
 * commands first check LastChart and, for paid features, the trial or premium gate, then write
 * results into bound collections and a per-tab status string. Database-backed steps are wrapped in
 * try/catch so the screen still fills when the store is unreachable. CSV import feeds Customers,
 * which drives GroupMembers and the cycle alerts rebuilt right after it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using CoreGender = FortuneKit.Domain.Gender;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using NumerologyPro.Application;
using NumerologyPro.Application.Operations;
using NumerologyPro.Presentation.Models;
using NumerologyPro.Presentation.Navigation;
using System.Threading.Tasks;

namespace NumerologyPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Blocks the calling thread on each async query until it completes; any failure in either
    /// query replaces the summary with the not-connected message and leaves MonthlyRevenue as far
    /// as it got.
    /// </summary>
    private void RefreshRevenue()
    {
        try
        {
            var summary = _getRevenue.ExecuteAsync().GetAwaiter().GetResult();
            RevenueSummaryText = $"今月 {summary.MonthCount} 件 / 今月売上 {summary.MonthRevenue:N0} 円　｜　" +
                                 $"通算 {summary.TotalCount} 件 / {summary.TotalRevenue:N0} 円　｜　今後の予約 {summary.UpcomingCount} 件";

            // The list is cleared before refilling, so it holds the twelve monthly rows from the
            // latest successful call.
            MonthlyRevenue.Clear();
            foreach (var row in _getMonthlyRevenue.ExecuteAsync(12).GetAwaiter().GetResult())
                MonthlyRevenue.Add(row);
        }
        catch
        {
            RevenueSummaryText = "売上集計は利用できません（DB未接続）。";
        }
    }
    /// <summary>
    /// Lists the coming days whose personal day number equals the entered number, for the client in
    /// LastChart.
    /// </summary>
    [RelayCommand]
    private void LookupNumberDays()
    {
        NumberDayResults.Clear();
        if (LastChart is null) { StatusMessage = "鑑定実行後に検索できます。"; return; }

        // In the first pattern `and` binds tighter than `or`, so it reads as below 1, or above 9
        // and none of 11, 22 and 33; the second pattern admits only the listed values, and a
        // number must clear both to go on.
        if (!int.TryParse(NumberDayQuery.Trim(), out var number)
            || number is < 1 or > 9 and not (11 or 22 or 33)
            || number is not (1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 11 or 22 or 33))
        {
            StatusMessage = "検索する数は 1〜9・11・22・33 のいずれかを入力してください。";
            return;
        }

        // Unparsable text falls back to 3 months; parsed values are clamped, so "30" becomes 24
        // and "0" becomes 1.
        var months = int.TryParse(NumberDayMonths.Trim(), out var m) ? Math.Clamp(m, 1, 24) : 3;
        var from = DateOnly.FromDateTime(DateTime.Now);

        // The search starts at today's local date and spans the clamped month count.
        foreach (var day in LuckyDayCalculator.FindPersonalDays(_engine, LastChart, number, from, months))
            NumberDayResults.Add(day);

        StatusMessage = NumberDayResults.Count == 0
            ? $"パーソナルデー{number}の日は今後{months}か月に見つかりませんでした。"
            : $"パーソナルデー{number}の日は今後{months}か月で {NumberDayResults.Count} 日あります。";
    }

    /// <summary>
    /// Builds a plain-text delivery email from LastChart and the current preview; the reader copies
    /// it out by hand.
    /// </summary>
    [RelayCommand]
    private void GenerateMailDraft()
    {
        if (LastChart is null)
        {
            MailDraftText = "鑑定実行後に下書きを生成できます。";
            return;
        }

        var name = LastChart.Input.DisplayName;
        // A blank brand name falls back to a generic label so the thank-you sentence never reads
        // empty.
        var brand = string.IsNullOrWhiteSpace(BrandName) ? "数秘術 鑑定" : BrandName;
        var theme = ReadingTheme;
        var chart = LastChart;

        // The summary block takes the first four non-blank lines of PreviewText via FirstLines,
        // and the practitioner name and contact lines are left out entirely when blank rather than
        // leaving empty lines.
        var draft =
            $"{name} 様\n\n" +
            $"この度は{brand}をご利用いただきありがとうございます。\n" +
            $"ご依頼の鑑定（テーマ: {theme}）の結果をお送りします。\n\n" +
            $"■ コアナンバーの骨格\n" +
            $"ライフパス {chart.LifePath.Label}・ディスティニー {chart.Expression.Label}・ソウル {chart.SoulUrge.Label}\n" +
            $"今年のパーソナルイヤー {chart.PersonalYear.Label}\n\n" +
            $"■ 所見の要約\n{FirstLines(PreviewText, 4)}\n\n" +
            $"詳しい鑑定書（PDF）を添付しております。ご不明点はお気軽にご返信ください。\n\n" +
            (string.IsNullOrWhiteSpace(PractitionerName) ? "" : PractitionerName + "\n") +
            (string.IsNullOrWhiteSpace(PractitionerContact) ? "" : PractitionerContact + "\n");

        MailDraftText = draft;
        StatusMessage = "鑑定書メールの下書きを生成しました（本文をコピーしてご利用ください）。";
    }

    /// <summary>
    /// Writes the core numbers of LastChart as indented JSON into an Exports folder under My
    /// Documents; failures show only in JsonExportStatus.
    /// </summary>
    [RelayCommand]
    private void ExportChartJson()
    {
        if (LastChart is null)
        {
            JsonExportStatus = "鑑定実行後にエクスポートできます。";
            return;
        }

        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NumerologyPro", "Exports");
            // CreateDirectory does nothing when the folder already exists, so repeated exports
            // reuse it.
            Directory.CreateDirectory(dir);
            // Splitting on every invalid file-name character and rejoining with underscores turns
            // a name like A/B into A_B.
            var safeName = string.Join("_", LastChart.Input.DisplayName.Split(Path.GetInvalidFileNameChars()));
            // The second-level timestamp keeps repeated exports for the same client from sharing a
            // file name.
            var file = Path.Combine(dir, $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.json");

            // An anonymous object fixes the JSON shape: numbers are written as their labels, and
            // pinnacles, challenges, karmic debts and letters are projected to small records
            // holding only the listed fields.
            var payload = new
            {
                DisplayName = LastChart.Input.DisplayName,
                BirthDate = LastChart.Input.BirthDate.ToString("yyyy-MM-dd"),
                Gender = LastChart.Input.Gender.ToString(),
                RuleSet = SelectedRuleSetName,
                Spelling = LastChart.NormalizedSpelling,
                LifePath = LastChart.LifePath.Label,
                Expression = LastChart.Expression.Label,
                SoulUrge = LastChart.SoulUrge.Label,
                Personality = LastChart.Personality.Label,
                Birthday = LastChart.Birthday.Label,
                Maturity = LastChart.Maturity.Label,
                PersonalYear = LastChart.PersonalYear.Label,
                Pinnacles = LastChart.Pinnacles.Select(p => new { p.Index, p.PeriodLabel, Number = p.Number.Label }),
                Challenges = LastChart.Challenges.Select(c => new { c.Index, c.PeriodLabel, c.Value }),
                HiddenPassions = LastChart.HiddenPassions,
                KarmicLessons = LastChart.KarmicLessons,
                KarmicDebts = LastChart.KarmicDebts.Select(k => new { k.Source, k.Debt }),
                Letters = LastChart.Letters.Select(l => new { Letter = l.Letter.ToString(), l.Value, l.IsVowel })
            };

            File.WriteAllText(file, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            JsonExportStatus = "JSONを書き出しました:\n" + file;
            StatusMessage = "コアナンバーJSONをエクスポートしました。";
        }
        catch (Exception ex)
        {
            JsonExportStatus = "エクスポートに失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Exposes the shared number dictionary list as a read-only table for binding.
    /// </summary>
    public IReadOnlyList<NumberDictionaryEntry> NumberDictionaryRows { get; } = NumberDictionary.All;

    [RelayCommand]
    private void GenerateTalkScript()
    {
        if (LastChart is null)
        {
            TalkScriptStatus = "鑑定実行後（または入力後）に台本を生成できます。";
            return;
        }
        TalkScriptText = TalkScriptGenerator.Generate(LastChart, ReadingTheme);
        TalkScriptStatus = $"{LastChart.Input.DisplayName}様の台本を生成しました（テーマ: {ReadingTheme}）。会話に合わせて言い換えてご利用ください。";
    }

    /// <summary>
    /// Rewrites the existing talk script through the polish service, replacing it in place; the
    /// returned mode is shown so the reader knows how the text was produced.
    /// </summary>
    [RelayCommand]
    private async Task PolishTalkScriptAsync()
    {
        // The trial gate is checked before the empty-text check, so trial users see the block
        // message even with no script.
        if (TrialBlocked("AIによるトーク整え"))
            return;
        if (string.IsNullOrWhiteSpace(TalkScriptText))
        {
            TalkScriptStatus = "先に「台本を生成」を押してください。";
            return;
        }
        var result = await _polishText.ExecuteAsync(TalkScriptText);
        TalkScriptText = result.Text;
        TalkScriptStatus = $"AIで台本を整えました（{result.Mode}）。";
    }

    /// <summary>
    /// The reader's edited text takes precedence; PreviewText is used only when the editor is
    /// blank, and the result overwrites the editor.
    /// </summary>
    [RelayCommand]
    private async Task GenerateAiDraftAsync()
    {
        if (TrialBlocked("AI下書き生成"))
            return;

        var source = string.IsNullOrWhiteSpace(ReadingEditorText) ? PreviewText : ReadingEditorText;
        if (string.IsNullOrWhiteSpace(source))
        {
            StatusMessage = "AI下書きは鑑定実行後に生成できます。";
            return;
        }

        StatusMessage = "AIで鑑定文の下書きを生成中です…";
        var result = await _polishText.ExecuteAsync(source);
        ReadingEditorText = result.Text;
        StatusMessage = $"AIで鑑定文の下書きを生成しました（{result.Mode}）。納品前に内容をご確認ください。";
    }

    /// <summary>
    /// Refilled by RefreshCycleAlerts; each item names a customer, a headline and a guidance line.
    /// </summary>
    public ObservableCollection<CycleAlertItem> CycleAlerts { get; } = new();

    /// <summary>
    /// Computes each customer's chart for today and for the same day next month and raises an alert
    /// when the personal month differs, and another when this year's personal year is 1, 9, 11 or
    /// 22.
    /// </summary>
    private void RefreshCycleAlerts()
    {
        CycleAlerts.Clear();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // DateOnly.AddMonths clamps to the last valid day, so a day-31 start lands on the last day
        // of a shorter month.
        var nextMonth = today.AddMonths(1);
        int upcoming = 0;

        // Only the first twelve customers in list order are checked, which bounds the cost of two
        // chart computations per customer.
        foreach (var c in Customers.Take(12))
        {
            try
            {
                var profile = BuildProfileForCustomer(c);
                var now = _executeReading.ComputeChart(profile, SelectedRuleSetId, today);
                var next = _executeReading.ComputeChart(profile, SelectedRuleSetId, nextMonth);

                if (now.PersonalMonth.Label != next.PersonalMonth.Label)
                {
                    // Only month-change alerts are counted here; year alerts are added below
                    // without raising this count.
                    upcoming++;
                    CycleAlerts.Add(new CycleAlertItem(c.DisplayName,
                        $"来月パーソナルマンスが {now.PersonalMonth.Label} → {next.PersonalMonth.Label} に変わります",
                        $"{nextMonth.Year}年{nextMonth.Month}月は「{NumberCatalog.Theme(next.PersonalMonth.Value)}」の流れ。フォロー連絡の好機です。"));
                }

                if (now.PersonalYear.Value is 1 or 9 or 11 or 22)
                {
                    CycleAlerts.Add(new CycleAlertItem(c.DisplayName,
                        $"今年はパーソナルイヤー {now.PersonalYear.Label}（節目の年）",
                        NumberCatalog.PersonalYearGuide(now.PersonalYear.Value)));
                }
            }
            catch { /* 個別の顧客の計算失敗は無視 */ }
        }

        // The empty case tests the whole list, while the sentence reports only the month-change
        // count, so year-only alerts give a non-empty list with a count of zero.
        CycleAlertSummary = CycleAlerts.Count == 0
            ? "周期の大きな変わり目が近い顧客はいません。"
            : $"{upcoming} 名が来月パーソナルマンスの変わり目です。フォロー連絡の参考にしてください。";
    }
    public ObservableCollection<ReadingHistoryItem> ReadingHistory { get; } = new();

    /// <summary>
    /// Reloads the selected customer's past sessions and saved note; with no selection it clears
    /// both and shows a prompt.
    /// </summary>
    private void RefreshReadingHistory()
    {
        ReadingHistory.Clear();
        var customer = SelectedCustomer;

        if (customer is null)
        {
            CustomerNote = "";
            ReadingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴とメモを表示します。";
            return;
        }

        try
        {
            // Up to 50 sessions are fetched, blocking until the query returns.
            var sessions = _listReadingSessions.ExecuteAsync(customer.CustomerId, 50).GetAwaiter().GetResult();
            foreach (var s in sessions)
            {
                // Shows the rule set's display name when it is among the loaded RuleSets, else
                // falls back to the stored id.
                var ruleDisplay = RuleSets.FirstOrDefault(r => r.RuleSetId == s.RuleSetId)?.DisplayName ?? s.RuleSetId;
                ReadingHistory.Add(new ReadingHistoryItem(
                    s.CreatedAt.LocalDateTime.ToString("yyyy/MM/dd HH:mm"),
                    s.Theme,
                    ruleDisplay));
            }
        }
        catch { /* DB未接続時は履歴なし */ }

        // Loading the note sits in its own try so it still runs when the history query fails, and
        // a failed load shows an empty note.
        try { CustomerNote = _noteStore.Load(customer.CustomerId); }
        catch { CustomerNote = ""; }

        ReadingHistoryStatus = ReadingHistory.Count == 0
            ? $"{customer.DisplayName}様の鑑定履歴はまだありません。鑑定実行で履歴が記録されます。"
            : $"{customer.DisplayName}様の鑑定履歴 {ReadingHistory.Count} 件。メモは「カルテを保存」で保存されます。";
    }

    /// <summary>
    /// Saves the note text for the selected customer; a null note is stored as an empty string.
    /// </summary>
    [RelayCommand]
    private void SaveCustomerNote()
    {
        if (TrialBlocked("鑑定カルテの保存"))
            return;
        if (SelectedCustomer is null)
        {
            ReadingHistoryStatus = "メモを保存する顧客を選択してください。";
            return;
        }

        try
        {
            _noteStore.Save(SelectedCustomer.CustomerId, CustomerNote ?? "");
            ReadingHistoryStatus = $"{SelectedCustomer.DisplayName}様のカルテメモを保存しました（{DateTime.Now:HH:mm}）。";
            StatusMessage = "鑑定カルテのメモを保存しました。";
        }
        catch (Exception ex)
        {
            ReadingHistoryStatus = "メモの保存に失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Writes every loaded customer to a timestamped CSV whose first three columns match what
    /// ImportCustomersCsv reads back.
    /// </summary>
    [RelayCommand]
    private void ExportCustomersCsv()
    {
        if (TrialBlocked("顧客CSVの書き出し"))
            return;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NumerologyPro", "Exports");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"customers_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

            var sb = new StringBuilder();
            sb.AppendLine("氏名,かな,生年月日,性別,直近テーマ");
            foreach (var c in Customers)
            {
                sb.AppendLine(string.Join(",",
                    CsvField(c.DisplayName), CsvField(c.Kana),
                    c.BirthDate.ToString("yyyy/MM/dd"), CsvField(c.GenderLabel), CsvField(c.LastReading)));
            }

            // The UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
            CsvStatus = $"顧客 {Customers.Count} 件をCSVに書き出しました:\n{file}";
            StatusMessage = "顧客CSVをエクスポートしました。";
        }
        catch (Exception ex)
        {
            CsvStatus = "CSVエクスポートに失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Imports the most recently modified CSV in a chosen folder, expecting name, kana, birth date
    /// and optional gender columns after a header row.
    /// </summary>
    [RelayCommand]
    private void ImportCustomersCsv()
    {
        if (TrialBlocked("顧客CSVの取り込み"))
            return;
        var folder = SaveLocationPicker.PickFolder("取り込むCSV（customers*.csv）があるフォルダを選択", null);
        if (folder is null)
        {
            CsvStatus = "CSV取り込みをキャンセルしました。";
            return;
        }
        try
        {
            // When several CSV files are present, only the newest by last write time is read.
            var file = Directory.EnumerateFiles(folder, "*.csv").OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            if (file is null)
            {
                CsvStatus = "フォルダにCSVが見つかりませんでした: " + folder;
                return;
            }

            var lines = File.ReadLines(file).Skip(1).ToList(); // ヘッダー行を読み飛ばす
            int added = 0, skipped = 0;
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The trial cap counts customers already loaded, so a trial list holding five
                // customers imports nothing and stops at the first data row.
                if (IsTrial && Customers.Count >= 5)
                {
                    CsvStatus = $"体験版の上限（{5}件）に達したため、{added} 件の取り込みで停止しました。";
                    return;
                }
                var fields = ParseCsvLine(line);
                // Rows with fewer than three fields or an unreadable birth date are counted as
                // skipped, not reported one by one.
                if (fields.Count < 3 || !TryParseDate(fields[2], out var birth))
                {
                    skipped++;
                    continue;
                }

                var displayName = fields[0].Trim();
                var kana = fields.Count > 1 ? fields[1].Trim() : "";
                // Only the Japanese labels for female and male are recognized; any other gender
                // text, or a missing column, becomes Unspecified.
                var gender = fields.Count > 3 ? fields[3].Trim() switch
                {
                    "女" or "女性" => CoreGender.Female,
                    "男" or "男性" => CoreGender.Male,
                    _ => CoreGender.Unspecified
                } : CoreGender.Unspecified;

                // The temporary id combines the time to the millisecond with the running count so
                // rows added in the same millisecond still differ; it is replaced when the store
                // creates the customer.
                var item = new CustomerListItem($"C-{DateTime.Now:HHmmssfff}-{added}", displayName, kana, birth,
                    null, GenderLabel(gender), "未実行");

                try
                {
                    var created = _createCustomer.ExecuteAsync(new CreateCustomerRequest(
                        displayName, kana, birth, null, gender, "", "")).GetAwaiter().GetResult();
                    item = item with { CustomerId = created.CustomerId };
                }
                catch { /* DB未接続時は一時IDのまま */ }

                // Each row is inserted at the top, so imported customers appear above existing
                // ones in reverse file order.
                Customers.Insert(0, item);
                added++;
            }

            // GroupMembers is rebuilt from the full list so the group picker includes the new
            // customers.
            GroupMembers.Clear();
            foreach (var c in Customers)
                GroupMembers.Add(new SelectableMember(c));

            RefreshCycleAlerts();
            CsvStatus = $"CSVから {added} 件を取り込みました（スキップ {skipped} 件）。\n取り込み元: {file}";
            StatusMessage = $"顧客CSVを取り込みました（{added}件）。";
        }
        catch (Exception ex)
        {
            CsvStatus = "CSV取り込みに失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or line feed, doubling inner quotes; for
    /// example `say "hi"` becomes `"say ""hi"""`, and null becomes an empty field.
    /// </summary>
    private static string CsvField(string value)
    {
        var v = value ?? "";
        return v.Contains(',') || v.Contains('"') || v.Contains('\n')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }

    /// <summary>
    /// Splits one text line on commas outside quotes; a doubled quote inside quotes yields one
    /// quote character, so `a,"b,""c"""` gives `a` and `b,"c"`.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                        inQuotes = false;
                }
                else
                    sb.Append(c);
            }
            else if (c == '"')
                inQuotes = true;
            else if (c == ',')
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else
                sb.Append(c);
        }
        // The text after the last comma is always added, so an empty line yields one empty field
        // and a trailing comma yields a final empty field.
        fields.Add(sb.ToString());
        return fields;
    }

    public ObservableCollection<NameComparisonRow> RenameRows { get; } = new();
    public ObservableCollection<string> RenameNotes { get; } = new();

    /// <summary>
    /// Compares the name-based numbers of LastChart with a candidate spelling; birth-date numbers
    /// are left unchanged.
    /// </summary>
    [RelayCommand]
    private void SimulateRename()
    {
        RenameRows.Clear();
        RenameNotes.Clear();
        if (LastChart is null)
        {
            RenameStatus = "鑑定実行後（または入力後）にシミュレーションできます。";
            return;
        }
        var candidate = (RenameInput ?? "").Trim();
        // Input whose letter cleaning leaves no characters is rejected before simulation.
        if (string.IsNullOrWhiteSpace(candidate) || LetterValueTable.CleanLetters(candidate).Length == 0)
        {
            RenameStatus = "改名・命名候補のローマ字つづりを入力してください。";
            return;
        }

        var result = NameChangeSimulator.Simulate(_engine, LastChart, candidate, LastChart.LifePath.Value);
        foreach (var row in result.Rows)
            RenameRows.Add(row);
        foreach (var note in result.Notes)
            RenameNotes.Add(note);

        RenameScore = result.Recommendation;
        RenameVerdict = result.Verdict;
        RenameStatus = $"「{LastChart.NormalizedSpelling}」→「{result.CandidateSpelling}」の比較（推奨度 {result.Recommendation}／{result.Verdict}）。" +
                       "名前系の数のみ比較しています（生年月日は不変）。";
    }
    public ObservableCollection<EventDateSuggestion> EventDateResults { get; } = new();

    public IReadOnlyList<string> EventTypeOptions { get; } = new[]
    {
        "開業・独立日", "契約・成約日", "リブランディング日", "出版・発表日", "引越し・移転日",
        "新規事業スタート日", "集客のキャンペーン（願掛け日）"
    };

    /// <summary>
    /// Ranks upcoming dates for the chosen event type and keeps the top fifteen.
    /// </summary>
    [RelayCommand]
    private void SuggestEventDates()
    {
        EventDateResults.Clear();
        if (LastChart is null)
        {
            EventDateStatus = "鑑定実行後（または入力後）に日取りを提案できます。";
            return;
        }

        // Unparsable text gives 90 days; parsed values are clamped to 7 through 366, so "3"
        // becomes 7.
        var forDays = int.TryParse(EventDays.Trim(), out var d) ? Math.Clamp(d, 7, 366) : 90;
        var from = DateOnly.FromDateTime(DateTime.Now);

        foreach (var item in EventDateFinder.Suggest(_engine, LastChart, EventType, from, forDays, 15))
            EventDateResults.Add(item);

        EventDateStatus = EventDateResults.Count == 0
            ? $"今後{forDays}日に該当する候補が見つかりませんでした。"
            : $"{LastChart.Input.DisplayName}様の「{EventType}」に向く日を、今後{forDays}日から上位{EventDateResults.Count}件提案しました" +
              "（◎最適/○向く/△不向き）。";
    }

    /// <summary>
    /// Builds the premium event-date PDF report using the same day range rules as
    /// SuggestEventDates.
    /// </summary>
    [RelayCommand]
    private void ExportTakujitsuPdf()
    {
        // Both the premium edition and an available exporter are required; either missing shows
        // the premium-only message.
        if (!AppEdition.IsPremium || _takujitsuPdfExporter is null)
        {
            TakujitsuPdfStatus = "目的別択日レポートPDFはプロプレミアム版限定の機能です。";
            return;
        }
        if (LastChart is null)
        {
            TakujitsuPdfStatus = "鑑定実行後（または入力後）にPDFを作成できます。";
            return;
        }

        var forDays = int.TryParse(EventDays.Trim(), out var d) ? Math.Clamp(d, 7, 366) : 90;
        var from = DateOnly.FromDateTime(DateTime.Now);

        var saveFolder = PdfSaveFolderDisplay;
        if (AskPdfLocationEachTime)
        {
            var picked = SaveLocationPicker.PickFolder("目的別択日レポートPDFの保存先を選択", saveFolder);
            if (picked is null)
            {
                TakujitsuPdfStatus = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            saveFolder = picked;
        }
        // The chosen folder is stored and remembered before export runs, so it is kept even when
        // the export throws.
        PdfSaveFolder = saveFolder;
        AppState.SetLastPdfFolder(saveFolder);

        try
        {
            var request = new TakujitsuReportPdfRequest(
                LastChart.Input.DisplayName,
                EventType,
                from,
                forDays,
                LastChart,
                OutputDirectory: saveFolder,
                Profile: CurrentProfile(),
                IsTrial: IsTrial,
                DesignThemeId: SelectedDesignThemeId);

            var result = _takujitsuPdfExporter.Export(request);
            TakujitsuPdfStatus = result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            TakujitsuPdfStatus = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a month grid of universal day numbers as SVG for the entered year and month; premium
    /// only.
    /// </summary>
    [RelayCommand]
    private void RefreshUniversalCalendar()
    {
        if (!AppEdition.IsPremium)
        {
            UniversalCalendarSvg = null;
            UniversalCalendarStatus = "世界数暦はプロプレミアム版限定の機能です。";
            return;
        }

        // The month text may use a slash or hyphen; only the first two parts are read, the year
        // must be 1 to 9999 and the month 1 to 12.
        var parts = (UniversalCalendarMonthText ?? "").Split('/', '-');
        if (parts.Length < 2 || !int.TryParse(parts[0], out var year) || !int.TryParse(parts[1], out var month) || year is < 1 or > 9999 || month is < 1 or > 12)
        {
            UniversalCalendarStatus = "対象月は yyyy/MM の形式で入力してください。";
            return;
        }

        // Without a chart, a fixed standard Pythagorean profile is used so the calendar can be
        // drawn before any reading.
        var calcProfile = LastChart?.Profile ?? new CalculationProfile(
            "STANDARD_JP",
            "ピタゴラス式標準",
            LetterMapMode.Pythagorean,
            MasterNumberMode.Keep112233,
            YClassificationMode.AlwaysConsonant,
            LifePathMethod.DigitSumAll,
            KarmicDebtMode.Detect,
            BirthdayNumberMode.SingleDigit,
            PersonalCycleMode.PreserveMaster);

        var daysInMonth = DateTime.DaysInMonth(year, month);
        var numbers = Enumerable.Range(1, daysInMonth)
            .Select(dayOfMonth => UniversalNumberCalculator.For(new DateOnly(year, month, dayOfMonth), calcProfile))
            .ToList();

        UniversalCalendarSvg = ChartSvgBuilder.UniversalCalendarSvg(numbers, year, month);
        // The status line uses the first day's values for universal year and month, which apply to
        // the whole month.
        var first = numbers[0];
        UniversalCalendarStatus =
            $"{year}年{month}月　世界年（UY）{first.UniversalYear.Label}／世界月（UM）{first.UniversalMonth.Label}（{NumberCatalog.Theme(first.UniversalMonth.Value)}）。" +
            "ご本人の開運日カレンダー（パーソナルデー基準）とは別の、世の中全体の流れを示す参考指標です。";
    }

    /// <summary>
    /// Normalizes CRLF to LF, drops blank lines and keeps the first count of lines, so
    /// "A\r\n\r\nB\nC" with 2 gives "A\nB".
    /// </summary>
    private static string FirstLines(string text, int lines)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "（鑑定文は未生成です）";
        var arr = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).Take(lines);
        return string.Join("\n", arr);
    }
}
