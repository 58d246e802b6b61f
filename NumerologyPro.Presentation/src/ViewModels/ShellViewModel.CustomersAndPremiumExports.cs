/*
 * Drives the main screen: loading customers, group compatibility, intake filling and premium
 * exports. LoadCustomers fills Customers from the store, or from sample data in trial or
 * diagnostic launches, then rebuilds GroupMembers so that every selectable wrapper matches a
 * listed customer. The group command reads the selected wrappers, charts each member and replaces
 * GroupPairs. The export commands check the edition and their inputs first, write under the user's
 * Documents folder and report the outcome through status properties. The batch command runs its
 * core work on a worker thread, guarded by IsPremiumBatchRunning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Models;
using NumerologyPro.Presentation.Navigation;

namespace NumerologyPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    private void LoadCustomers()
    {
        // The list is cleared first, so every path below rebuilds it from nothing and stale
        // entries never survive a reload.
        Customers.Clear();
        // 体験版はサンプルデータで動作します。
        if (IsTrial)
        {
            // Trial mode returns early and never touches the customer store, so the trial shows
            // exactly one sample customer.
            Customers.Add(TrialSampleCustomer());
            GroupMembers.Clear();
            foreach (var c in Customers) GroupMembers.Add(new SelectableMember(c));
            return;
        }
        try
        {
            // Store initialisation must finish before the search. Both calls block until their
            // tasks complete.
            _initializeCustomerStore.ExecuteAsync().GetAwaiter().GetResult();
            var items = _searchCustomers.ExecuteAsync(new CustomerSearchQuery("", 100, 0)).GetAwaiter().GetResult();
            foreach (var item in items)
            {
                Customers.Add(new CustomerListItem(
                    item.CustomerId,
                    item.DisplayName,
                    item.Kana,
                    item.BirthDate,
                    item.BirthTime,
                    GenderLabel(item.Gender),
                    // 鑑定を一度でも保存した顧客は、最終鑑定テーマが一覧に出る。
                    string.IsNullOrWhiteSpace(item.LastReadingTheme) ? "未実行" : item.LastReadingTheme));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "顧客一覧の読み込みに失敗しました: " + ex.Message;
        }

        // データが無く、かつ診断起動（コマンドライン引数あり）時のみ開発用サンプルを入れる。
        // 通常起動では空表示にして、案内から先方情報を登録してもらう。
        if (Customers.Count == 0 && IsDiagnosticLaunch())
        {
            // This runs only when nothing was loaded. A store with even one customer never gets
            // mixed with the samples.
            foreach (var sample in SampleCustomers()) Customers.Add(sample);
        }

        // GroupMembers is rebuilt after every path that changes Customers, so group selection
        // always covers the same set of customers.
        GroupMembers.Clear();
        foreach (var customer in Customers) GroupMembers.Add(new SelectableMember(customer));
    }

    /// <summary>
    /// The first element of GetCommandLineArgs is the program itself, so a length above 1 means at
    /// least one argument was passed.
    /// </summary>
    private static bool IsDiagnosticLaunch()
    {
        // コマンドライン引数を指定した起動（診断起動）のみサンプルを入れる。
        return System.Environment.GetCommandLineArgs().Length > 1;
    }

    [RelayCommand]
    private void ComputeGroupCompatibility()
    {
        // Trial mode blocks this feature before any selection is read.
        if (TrialBlocked("グループ相性")) return;
        var members = GroupMembers.Where(m => m.IsSelected).Select(m => m.Customer).ToList();
        // A pair needs two people. With fewer than two selected, only the summary message changes
        // and the previous pairs stay on screen.
        if (members.Count < 2)
        {
            GroupSummary = "メンバーを2名以上選んでください。";
            return;
        }

        try
        {
            // All charts are computed before GroupPairs is cleared. If any member's reading
            // throws, the catch runs with the old pairs still intact.
            var entries = members
                .Select(c => (c.DisplayName, _executeReading.Execute(BuildProfileForCustomer(c), SelectedRuleSetId, "相性鑑定").Chart))
                .ToList();
            var analysis = GroupCompatibilityAnalyzer.Analyze(entries);
            GroupPairs.Clear();
            foreach (var pair in analysis.Pairs) GroupPairs.Add(pair);
            // GroupEdges is announced by hand after GroupPairs is refilled, so bindings on it
            // refresh with the new pairs.
            OnPropertyChanged(nameof(GroupEdges));
            GroupSummary = analysis.Summary;
            StatusMessage = $"{members.Count} 名のグループ相性を計算しました。";
        }
        catch (System.Exception exc)
        {
            GroupSummary = "計算でエラーが発生しました: " + exc.Message;
        }
    }

    /// <summary>
    /// These are fixed diagnostic entries with ids C-001 to C-008. LoadCustomers uses them only
    /// when the store returns nothing in a diagnostic launch.
    /// </summary>
    private static IEnumerable<CustomerListItem> SampleCustomers()
    {
        return new[]
        {
            new CustomerListItem("C-001", "佐藤 太郎", "さとう たろう", new DateOnly(1985, 6, 15), null, "男", "総合鑑定"),
            new CustomerListItem("C-002", "鈴木 花子", "すずき はなこ", new DateOnly(1987, 9, 22), null, "女", "結婚鑑定"),
            new CustomerListItem("C-003", "田中 美咲", "たなか みさき", new DateOnly(1990, 2, 3), null, "女", "仕事鑑定"),
            new CustomerListItem("C-004", "山本 健", "やまもと けん", new DateOnly(1978, 11, 22), null, "男", "総合鑑定"),
            new CustomerListItem("C-005", "高橋 優子", "たかはし ゆうこ", new DateOnly(1992, 4, 10), null, "女", "年運鑑定"),
            new CustomerListItem("C-006", "伊藤 隆", "いとう たかし", new DateOnly(1972, 8, 30), null, "男", "仕事鑑定"),
            new CustomerListItem("C-007", "小林 美智子", "こばやし みちこ", new DateOnly(1965, 3, 25), null, "女", "家族鑑定"),
            new CustomerListItem("C-008", "中村 駿", "なかむら しゅん", new DateOnly(2000, 7, 7), null, "男", "未実行"),
        };
    }

    private void ApplyCustomerToIntake(CustomerListItem? customer)
    {
        // A null selection is a no-op and leaves the current intake fields untouched.
        if (customer is null) return;
        IntakeDisplayName = customer.DisplayName;
        IntakeKana = customer.Kana;
        IntakeBirthDateText = customer.BirthDate.ToString("yyyy/MM/dd");
        IntakeGenderText = customer.GenderLabel;
        // 表記ゆれ（保存済みのスペル／別表記）も鑑定起票に合わせて復元する。
        var record = _spellingStore.Load(customer.CustomerId);
        // A saved roman spelling wins. When there is no record, or the saved spelling is blank, it
        // is derived from the kana with HepburnRomanizer.
        IntakeSpelling = string.IsNullOrWhiteSpace(record?.RomanSpelling)
            ? HepburnRomanizer.ToRomaji(customer.Kana)
            : record.RomanSpelling;
        // With no saved record, the alternate spelling is cleared to an empty string rather than
        // keeping the previous customer's value.
        IntakeAltSpelling = record?.AltSpelling ?? "";
    }

    private static string GenderLabel(Gender gender)
    {
        // Any Gender value other than Male or Female gets the unknown label.
        return gender switch
        {
            Gender.Male => "男",
            Gender.Female => "女",
            _ => "不明",
        };
    }

    private static bool TryParseDate(string text, out DateOnly date)
    {
        // Both slash and hyphen separators are accepted, with or without zero padding. For
        // example, "2000/7/7" matches yyyy/M/d. Parsing is culture-invariant, and the input is
        // trimmed first.
        var formats = new[] { "yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd", "yyyy-M-d" };
        return DateOnly.TryParseExact(
            text.Trim(),
            formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
    }
    [RelayCommand]
    private void ExportOfficeText(string format)
    {
        if (!AppEdition.IsPremium)
        {
            OfficeTextExportStatus = "テキスト/RTF書き出しはプロプレミアム版限定の機能です。";
            return;
        }
        // Export needs a completed reading: both LastChart and non-blank preview text.
        if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            OfficeTextExportStatus = "テキスト/RTF書き出しは鑑定実行後に行えます。";
            return;
        }
        try
        {
            // Only "rtf", in any letter case, selects RTF. Any other value, including null,
            // produces plain text.
            var isRtf = string.Equals(format, "rtf", StringComparison.OrdinalIgnoreCase);
            var directory = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "NumerologyPro",
                "Exports");
            // CreateDirectory does nothing if the folder already exists, so it is safe to call on
            // every export.
            Directory.CreateDirectory(directory);
            // The editor text is preferred, so the user's edits to the reading are exported. The
            // preview is used only when the editor text is null.
            var request = new TextReportExportRequest(
                LastChart.Input.DisplayName,
                ReadingTheme,
                SelectedRuleSetName,
                ReadingEditorText ?? PreviewText ?? "",
                BuildReportLines(LastChart, MonthlyCycles, YearSeries),
                directory,
                isRtf ? TextReportFormat.Rtf : TextReportFormat.PlainText,
                CurrentProfile());
            var result = _textReportExporter.Export(request);
            OfficeTextExportStatus = result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (System.Exception exc)
        {
            OfficeTextExportStatus = "書き出しに失敗しました: " + exc.Message;
        }
    }

    [RelayCommand]
    private void ExportAppointmentsIcs()
    {
        if (!AppEdition.IsPremium)
        {
            IcsExportStatus = "予約のカレンダー書き出し（.ics）はプロプレミアム版限定の機能です。";
            return;
        }
        // DateOnly.TryParse follows the current culture. A failure stops the export before any
        // folder is created.
        if (!DateOnly.TryParse(IcsFromDateText, out var from))
        {
            IcsExportStatus = "開始日は yyyy/MM/dd 形式で入力してください。";
            return;
        }
        // A missing, non-numeric, zero or negative day count falls back to 30. For example, "0" or
        // "abc" both give 30.
        if (!int.TryParse(IcsDaysText, out var days) || days < 1) days = 30;
        try
        {
            var directory = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "NumerologyPro",
                "Exports");
            Directory.CreateDirectory(directory);
            var result = _icsExporter.Export(new IcsExportRequest(Appointments, from, days, directory));
            IcsExportStatus = result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (System.Exception exc)
        {
            IcsExportStatus = "書き出しに失敗しました: " + exc.Message;
        }
    }

    [RelayCommand]
    private async Task RunPremiumBatchAsync()
    {
        if (!AppEdition.IsPremium)
        {
            PremiumBatchStatus = "一括量産はプロプレミアム版限定の機能です。";
            return;
        }
        // The running flag stops a second click from starting an overlapping batch. The finally
        // block always clears it.
        if (IsPremiumBatchRunning) return;
        IsPremiumBatchRunning = true;
        PremiumBatchStatus = "生成中…";
        try
        {
            var kinds = PremiumBatchKinds.Parse(PremiumBatchKindsText);
            // If the year text does not parse, the current calendar year is used.
            var year = int.TryParse(PremiumBatchYearText, out var parsed) ? parsed : DateTime.Now.Year;
            // Each run gets its own timestamped folder under PremiumBatch, so repeated runs never
            // overwrite earlier output.
            var root = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "NumerologyPro",
                "PremiumBatch",
                DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            // The core work runs on a worker thread, so it reads CurrentProfile and
            // SelectedDesignThemeId from there.
            var summary = await Task.Run(() => RunPremiumBatchCore(kinds, year, root));
            PremiumBatchStatus = summary.Targets == 0
                ? $"対象0件でした（有効な生年月日を持つ顧客が見つかりませんでした。スキップ{summary.Skipped}件）。"
                : $"生成{summary.Generated}件・エラー{summary.Errors}件・スキップ{summary.Skipped}件（対象{summary.Targets}名）\n出力先: {root}";
            StatusMessage = PremiumBatchStatus;
        }
        catch (System.Exception exc)
        {
            PremiumBatchStatus = "一括量産に失敗しました: " + exc.Message;
        }
        finally
        {
            IsPremiumBatchRunning = false;
        }
    }

    /// <summary>
    /// Returns counts: targets, skipped names, successful exports and errors. A customer whose
    /// chart fails adds one error and none of its kinds run. Each failed kind adds one more error.
    /// For example, 2 targets and 3 kinds with one chart failure give at most 3 generated and at
    /// least 1 error.
    /// </summary>
    private PremiumBatchRunSummary RunPremiumBatchCore(
        IReadOnlyList<PremiumBatchKind> kinds,
        int year,
        string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        var today = DateOnly.FromDateTime(DateTime.Now);
        // One search call with a limit of 500. The selection sees only what this page returns.
        var page = _searchCustomers
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0))
            .GetAwaiter().GetResult();
        var selection = PremiumBatchPlanner.SelectTargets(page.Select(c => (
            c.CustomerId,
            c.DisplayName,
            c.Kana,
            c.BirthDate,
            c.Gender)), null);
        var profile = CurrentProfile();
        var generated = 0;
        var errors = 0;
        foreach (var target in selection.Targets)
        {
            // Splitting on invalid file-name characters and joining with "_" replaces each such
            // character with an underscore. For example, name "A/B" with id "C-1" becomes folder
            // "A_B_C-1".
            var folder = Path.Combine(
                outputDirectory,
                string.Join("_", (target.DisplayName + "_" + target.CustomerId).Split(Path.GetInvalidFileNameChars())));
            Directory.CreateDirectory(folder);
            // 保存済みのスペル、なければ仮名から生成したローマ字
            var spelling = _spellingStore.Load(target.CustomerId);
            var roman = spelling?.RomanSpelling;
            // This uses the same fallback as the intake form: a saved roman spelling, else
            // romanized kana. An empty string is used if both are null.
            if (string.IsNullOrWhiteSpace(roman)) roman = HepburnRomanizer.ToRomaji(target.Kana);
            var profileForBatch = new BirthProfile(
                target.DisplayName,
                target.Kana,
                roman ?? "",
                spelling?.AltSpelling,
                target.BirthDate,
                target.Gender);
            NumerologyPro.Core.Domain.NumerologyChart chart;
            try
            {
                // The batch always uses the fixed STANDARD_JP rule set with today's date, not
                // SelectedRuleSetId.
                chart = _executeReading.ComputeChart(profileForBatch, "STANDARD_JP", today);
            }
            catch
            {
                errors++;
                continue;
            }

            foreach (var kind in kinds)
            {
                try
                {
                    switch (kind)
                    {
                        case PremiumBatchKind.KaiunTechoPdf:
                            _kaiunTechoPdfExporter.Export(new KaiunTechoPdfRequest(
                                target.DisplayName,
                                year,
                                chart,
                                folder,
                                profile,
                                false,
                                SelectedDesignThemeId));
                            generated++;
                            break;
                        case PremiumBatchKind.DiffReportPdf:
                            // The timeline covers today through six months ahead. The cockpit
                            // snapshot describes today.
                            var timeline = NumerologyChangeTimelineBuilder.Build(_engine, chart, today, today.AddMonths(6));
                            var cockpit = NumerologyCockpitSnapshotBuilder.Build(_engine, chart, today);
                            // The pinnacle part is appended only when the cockpit has a current
                            // pinnacle. Otherwise the summary holds just the year and month
                            // labels.
                            var summaryText =
                                $"パーソナルイヤー {cockpit.ThisYear.Label}・パーソナルマンス {cockpit.ThisMonth.Label}"
                                + (cockpit.CurrentPinnacle is null
                                    ? "" : $"・第{cockpit.CurrentPinnacle.Index}ピナクル（{cockpit.CurrentPinnacle.Number.Label}）");
                            _diffReportPdfExporter.Export(new DiffReportPdfRequest(
                                target.DisplayName,
                                today,
                                today,
                                false,
                                System.Array.Empty<NumerologyChangeEvent>(),
                                timeline,
                                summaryText,
                                folder,
                                profile,
                                false,
                                SelectedDesignThemeId));
                            generated++;
                            break;
                        case PremiumBatchKind.MonthlyDeepReportPdf:
                            var now = DateTime.Now;
                            // The monthly chart is computed for day 1 of the current calendar
                            // month, but in the requested batch year. For year Y run in month M,
                            // that is the first of M in Y.
                            var monthlyChart = _executeReading.ComputeChart(
                                profileForBatch,
                                "STANDARD_JP",
                                new DateOnly(year, now.Month, 1));
                            _monthlyDeepReportPdfExporter.Export(new MonthlyDeepReportPdfRequest(
                                target.DisplayName,
                                year,
                                now.Month,
                                monthlyChart,
                                folder,
                                profile,
                                false,
                                SelectedDesignThemeId));
                            generated++;
                            break;
                    }
                }
                catch
                {
                    errors++;
                }
            }
        }
        // Targets counts selected customers, not files. Generated can exceed it when several kinds
        // are requested.
        return new PremiumBatchRunSummary(selection.Targets.Count, selection.SkippedNames.Count, generated, errors);
    }
}
