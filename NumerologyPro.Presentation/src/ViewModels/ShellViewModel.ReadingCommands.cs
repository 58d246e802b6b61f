/*
 * Adds the numerology-specific commands and helpers to the shared shell: client registration,
 * readings, one-to-one compatibility, report preview and PDF export, text polishing, appointments
 * and lucky days. A reading or compatibility run stores its charts in LastChart and the
 * compatibility fields. Preview, export, AI summaries, social-post topics and the cockpit panels
 * all read those stored charts afterwards, so each of them reports that nothing is available until
 * a run has succeeded. Trial limits are applied at the start of each gated command. Several
 * database calls block synchronously, and their failures become status messages instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Presentation.ViewModels;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Models;
using NumerologyPro.Presentation.Navigation;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// Numerology Pro 固有のシェル処理。共通部は FortuneShellViewModelBase。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>FAQ：問いに含まれるキーワードの一致数が多い順に最大2件。該当がなければ既定の2件。</summary>
    private static List<string> SelectRelevantFaq(string question)
    {
        // Counts how many of an entry's keywords occur in the question using ordinal matching. For
        // example, an entry with three matching keywords ranks above one with a single match.
        // OrderByDescending is stable, so entries with equal counts keep their catalog order.
        var pool = FaqEntries
            .Select(e => (n: e.Answer, hit: e.Keys.Count(k => question.Contains(k, StringComparison.Ordinal))))
            .Where(x => x.hit > 0).OrderByDescending(x => x.hit).Select(x => x.n).Take(2).ToList();
        // The fallback indexes entries 0 and 3 directly, so FaqEntries must hold at least four
        // items.
        if (pool.Count == 0) pool = new() { FaqEntries[0].Answer, FaqEntries[3].Answer };
        return pool;
    }

    /// <summary>用語解説：問いに出てくる用語を選ぶ。なければ基本用語を最大8件。</summary>
    private static List<(string, string)> SelectRelevantGlossary(string question)
    {
        // Labels shorter than two characters are skipped, so a single character can never match by
        // itself. Direct matches are not capped in number.
        var pool = MasterCatalog.Glossary
            .Where(g => g.Label.Length >= 2 && question.Contains(g.Label, StringComparison.Ordinal))
            .Select(g => (g.Label, g.Value)).ToList();
        // Only the fallback is capped at eight: it keeps the first glossary entries whose label
        // contains any core term.
        if (pool.Count == 0)
            pool = MasterCatalog.Glossary.Where(g => CoreGlossaryTerms.Any(t => g.Label.Contains(t, StringComparison.Ordinal)))
                .Select(g => (g.Label, g.Value)).Take(8).ToList();
        return pool;
    }

    /// <summary>AI に渡す現在の鑑定結果の要約。未鑑定なら案内文を返す。</summary>
    string CurrentChartSummaryForAi()
    {
        // Shows the original total only when it differs from the reduced value, e.g. Total 29 with
        // Value 11 becomes "11（合計29を還元）", while equal values print just the number.
        string N(CoreNumber x) => x.Total != x.Value ? $"{x.Value}（合計{x.Total}を還元）" : $"{x.Value}";
        var c = LastChart;
        // A guidance sentence is returned instead of null, so the AI prompt always has text to
        // include.
        if (c is null) return "まだ鑑定が実行されていません。『鑑定実行』画面で生年月日・つづりなどを入力して鑑定すると、ここにコアナンバーが入ります。";
        var s = new StringBuilder();
        s.AppendLine($"対象: {c.Input.DisplayName} 様（つづり {c.NormalizedSpelling}）");
        s.AppendLine($"ライフパスは {N(c.LifePath)}。ディスティニーは {N(c.Expression)}。ソウルは {N(c.SoulUrge)}。パーソナリティは {N(c.Personality)}。");
        s.AppendLine($"バースデーは {N(c.Birthday)}。マチュリティは {N(c.Maturity)}。");
        s.AppendLine($"パーソナルイヤー（{c.ReferenceDate.Year}年）は {N(c.PersonalYear)}。パーソナルマンスは {N(c.PersonalMonth)}。パーソナルデーは {N(c.PersonalDay)}。");
        // Each optional section is written only when its list is non-empty, so the summary has no
        // empty headings.
        if (c.KarmicDebts.Count > 0) s.AppendLine($"カルミックデット: {string.Join("・", c.KarmicDebts.Select(k => $"{k.Source}{k.Debt}"))}");
        if (c.KarmicLessons.Count > 0) s.AppendLine($"カルミックレッスン（欠落数）: {string.Join("・", c.KarmicLessons)}");
        if (c.HiddenPassions.Count > 0) s.AppendLine($"ヒドゥンパッション: {string.Join("・", c.HiddenPassions)}");
        // 現在ピナクル（今の人生の流れ）
        var age = Math.Max(0, c.ReferenceDate.Year - c.Input.BirthDate.Year);
        // Takes the first pinnacle whose range covers the age; a null EndAge makes that pinnacle
        // open-ended. When none covers the age, the line below is omitted.
        var now = c.Pinnacles.FirstOrDefault(p => age >= p.StartAge && (p.EndAge is null || age <= p.EndAge));
        if (now is not null) s.AppendLine($"現在のピナクル: 第{now.Index}期（{now.PeriodLabel}）＝{now.Number.Label}");
        // ライフパスのラッキー要素（色・曜日など）
        var lp = NumberReducer.ReduceToSingleDigit(c.LifePath.Value);
        var lk = LuckyCatalog.For(lp);
        s.AppendLine($"ライフパス{lp}のラッキー要素: 色={lk.Color}／曜日={lk.Weekday}／アイテム={lk.Item}／相性の良い数={lk.Compatible}。");
        return s.ToString();
    }

    /// <summary>投稿の題材となる鑑定要約（未鑑定なら null）。</summary>
    protected override string? BuildSocialPostTopicSummary()
    {
        // Returns null when no reading has run, which tells the base class there is no topic to
        // post.
        var c = LastChart;
        if (c is null) return null;
        var sb = new StringBuilder()
            .Append($"占術: 数秘術／鑑定テーマ: {ReadingTheme}")
                .Append($"／ライフパスナンバー: {c.LifePath.Value}")
                .Append($"／ディスティニーナンバー: {c.Expression.Value}")
                .Append($"／ソウルナンバー: {c.SoulUrge.Value}")
                .Append($"／パーソナルイヤー（{c.ReferenceDate.Year}年）: {c.PersonalYear.Value}");
            // The master note is added when either the life path or the expression number is a
            // master number.
            if (c.LifePath.IsMaster || c.Expression.IsMaster)
                sb.Append("／マスターナンバーの持ち主");
        return sb.ToString();
    }

    /// <summary>
    /// Get-only, so it can only be assigned during construction.
    /// </summary>
    protected override IReadOnlyList<string> SocialPostHashtagSeeds { get; }

    /// <summary>投稿に出してはいけない語（鑑定対象と選択中の顧客の名前）。</summary>
    protected override IReadOnlyList<string> SocialPostForbiddenTerms
    {
        get
        {
            // Both the chart's subject name and the selected customer's name are collected because
            // they can be different people.
            var list = new List<string>();
            // 鑑定対象の名前
            var result = LastChart?.Input.DisplayName;
            if (!string.IsNullOrWhiteSpace(result)) list.Add(result);
            // 選択中の顧客の名前
            var customer = SelectedCustomer?.DisplayName;
            // The customer name is skipped when it equals the subject name, so the list holds no
            // duplicates.
            if (!string.IsNullOrWhiteSpace(customer) && !list.Contains(customer)) list.Add(customer);
            // Returns null rather than an empty list when neither name is available.
            return list.Count > 0 ? list : null;
        }
    }

    [RelayCommand]
    private void CreateCustomer()
    {
        // Checks run in order: the trial block, then intake validation, then the trial count cap.
        // Nothing is saved unless all three pass.
        if (TrialBlocked("顧客の登録")) return;
        var profile = BuildBirthProfileFromIntake(out var validationMessage);
        if (profile is null) { StatusMessage = validationMessage; return; }
        // The cap counts the in-memory Customers list: the sixth registration is refused in the
        // trial edition.
        if (IsTrial && Customers.Count >= 5)
        {
            StatusMessage = $"体験版では顧客登録は{5}件までです。ライセンス認証で無制限になります（設定→ライセンス）。";
            return;
        }
        // A time-based local id (e.g. "C-143015123") is the id used until the database returns
        // one. If saving fails, the item keeps this id.
        var listItem = new CustomerListItem($"C-{DateTime.Now:HHmmssfff}", profile.DisplayName, profile.Kana,
            profile.BirthDate, null, GenderLabel(profile.Gender), "未実行");
        var saveFailed = false;
        try
        {
            // Blocks on the async call, so the command waits here until the save finishes.
            var dto = _createCustomer.ExecuteAsync(new CreateCustomerRequest(profile.DisplayName, profile.Kana,
                profile.BirthDate, null, profile.Gender, "", "")).GetAwaiter().GetResult();
            listItem = listItem with { CustomerId = dto.CustomerId };
        }
        catch (Exception ex) { saveFailed = true; StatusMessage = "DB保存に失敗したため一覧のみへ追加しました: " + ex.Message; }
        // The spelling is saved under whichever id the item ended up with, including the local id
        // after a failed save.
        SaveSpellingFor(listItem.CustomerId);
        Customers.Insert(0, listItem);
        GroupMembers.Insert(0, new SelectableMember(listItem));
        SelectedCustomer = listItem;
        // On failure the status is left alone so the database error message stays visible,
        // although the item was still added and selected.
        if (!saveFailed) StatusMessage = "顧客「" + profile.DisplayName + "」を登録しました。";
    }

    [RelayCommand]
    private async Task ExecuteReadingAsync()
    {
        var profile = BuildBirthProfileFromIntake(out var validationMessage);
        if (profile is null) { StatusMessage = validationMessage; return; }
        try
        {
            // Runs the calculation off the calling thread; the results are assigned back after the
            // await.
            var execution = await Task.Run(() => _executeReading.Execute(profile, SelectedRuleSetId, ReadingTheme));
            MonthlyCycles = execution.MonthlyCycles;
            // The yearly series starts two years before the reference year, e.g. reference year
            // 2025 starts at 2023, with 12 as the length argument.
            YearSeries = _engine.PersonalYearSeries(execution.Chart, execution.Chart.ReferenceDate.Year - 2, 12);
            LastChart = execution.Chart;
            PreviewText = ApplyTrialTextNotice(execution.Text.DraftText);
            ReadingEditorText = ApplyTrialTextNotice(execution.Text.DeliveryText);
            // Records which profile, rule set and theme produced the texts now shown.
            _readingSubjectKey = MakeReadingSubjectKey(profile, SelectedRuleSetId, ReadingTheme);
            QualityWarnings.Clear();
            foreach (var warning in execution.Text.QualityWarnings) QualityWarnings.Add(warning);
            // The rule-set comparison runs only after the main reading succeeds. If it throws, the
            // chart and texts assigned above stay in place.
            var comparison = await Task.Run(() => _executeReading.CompareAllRuleSets(profile));
            RuleSetComparisonRows.Clear();
            foreach (var row in comparison) RuleSetComparisonRows.Add(row);
            // Sessions are recorded only outside the trial edition and only when a customer is
            // selected.
            if (!IsTrial && SelectedCustomer is not null)
            {
                SaveSpellingFor(SelectedCustomer.CustomerId);
                try { await _createReadingSession.ExecuteAsync(new CreateReadingSessionRequest(SelectedCustomer.CustomerId, SelectedRuleSetId, ReadingTheme, "", "", "", "", "")); }
                catch { /* セッション保存の失敗は鑑定結果の表示を妨げない */ }
            }
            // Must run after LastChart and the texts are set, because it hands them to the cockpit
            // panels.
            RefreshCockpit();
            StatusMessage = "鑑定を実行しました。";
            SelectedScreen = AppScreen.ChartWorkbench;
        }
        catch (Exception ex) { StatusMessage = "鑑定実行でエラーが発生しました: " + ex.Message; }
    }

    void RefreshCockpit()
    {
        // The editor text is preferred and the draft text is the fallback. An empty string stands
        // in for the customer id when none is selected.
        LiveCockpit.SetChart(LastChart, SelectedCustomer?.CustomerId ?? "", ReadingEditorText ?? PreviewText);
        MailReadingPack.SetChart(LastChart, SelectedRuleSetId, SelectedCustomer?.CustomerId ?? "");
        this.Presentation.SetChart(LastChart, SelectedCustomer?.CustomerId ?? "", ReadingEditorText ?? PreviewText);
        Library.SetChart(LastChart);
    }

    [RelayCommand]
    private void ExitPresentationMode()
    {
        SelectedScreen = AppScreen.LiveCockpit;
    }

    [RelayCommand]
    private void ExecuteCompatibility()
    {
        // Navigation happens only when the calculation succeeds, so a failed run stays on the
        // current screen with its status message.
        if (TrialBlocked("相性鑑定")) return;
        if (ComputeOneToOneCompatibility())
            SelectedScreen = AppScreen.Compatibility;
    }

    /// <summary>入力中の本人と相手顧客の相性を計算する。成功すれば true。</summary>
    public bool ComputeOneToOneCompatibility()
    {
        var profileA = BuildBirthProfileFromIntake(out var validationMessage);
        if (profileA is null) { StatusMessage = validationMessage; return false; }
        // Without an explicit partner, the first customer whose id differs from the selected one
        // is used. With no selected customer, this is simply the first customer in the list.
        var customerB = SelectedCompatibilityCustomerB ?? Customers.FirstOrDefault(c => c.CustomerId != SelectedCustomer?.CustomerId);
        if (customerB is null)
        {
            StatusMessage = "相性鑑定の相手が選択されていません。";
            return false;
        }
        var birthProfileB = BuildProfileForCustomer(customerB);
        try
        {
            // Both people are read under the same rule set with a fixed theme, synchronously on
            // the caller's thread.
            var resultA = _executeReading.Execute(profileA, SelectedRuleSetId, "相性鑑定");
            var resultB = _executeReading.Execute(birthProfileB, SelectedRuleSetId, "相性鑑定");
            LastCompatibility = CompatibilityAnalyzer.Analyze(resultA.Chart, resultB.Chart);
            // Both charts are kept so that the compatibility report can be rebuilt later without
            // recomputing them.
            _lastCompatibilityChartA = resultA.Chart;
            _lastCompatibilityChartB = resultB.Chart;
            StatusMessage = profileA.DisplayName + " × " + customerB.DisplayName + " の相性を計算しました。";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "相性鑑定でエラーが発生しました: " + ex.Message;
            return false;
        }
    }

    // ── 納品前プレビュー ──
    public ObservableCollection<byte[]> PreviewPages { get; } = new();

    /// <summary>
    /// Each entry in PreviewPages holds the byte content of one rendered page.
    /// </summary>
    [RelayCommand]
    private async Task RefreshPreviewAsync(string? kind = null)
    {
        // Calls made while a render is running are dropped, not queued.
        if (IsPreviewBusy) return;
        // 種別の指定がなければ直前に表示した帳票を再表示する。
        _previewKind = string.IsNullOrWhiteSpace(kind) ? _previewKind : kind;
        var request = BuildPreviewRequest(_previewKind);
        if (request is null) { PreviewStatus = "プレビューは鑑定実行後に表示できます。"; return; }
        IsPreviewBusy = true;
        PreviewStatus = "プレビューを生成中…";
        try
        {
            // The old pages are replaced only after rendering succeeds, so an error leaves the
            // previous preview visible.
            var pages = await Task.Run(() => _previewer.RenderPagesAsync(request));
            PreviewPages.Clear();
            foreach (var p in pages) PreviewPages.Add(p);
            var designName = PdfDesignThemeOptions.FirstOrDefault(t => t.Id == SelectedDesignThemeId)?.DisplayName ?? "既定";
            PreviewStatus = $"全{pages.Count}ページ ／ デザイン: {designName}（出力と同じ実ページ）";
        }
        catch (Exception ex) { PreviewStatus = "プレビュー生成でエラー: " + ex.Message; }
        finally { IsPreviewBusy = false; }
        // A design chosen while this render ran is drawn again, so the pages follow the status.
        if (request.DesignThemeId != SelectedDesignThemeId) await RefreshPreviewAsync(_previewKind);
    }

    /// <summary>
    /// Re-renders with the last kind only when a preview exists or is in progress. The returned
    /// task is discarded.
    /// </summary>
    protected override void OnDesignThemeChanged() { if (PreviewPages.Count > 0 || IsPreviewBusy) _ = RefreshPreviewAsync(_previewKind); }

    /// <summary>画面・AI の帳票 ID を帳票種別に対応づける。</summary>
    static ReportExportKind MapPreviewKind(string? kind) => (kind ?? "").ToLowerInvariant() switch
    {
        "summary" => ReportExportKind.Summary,
        "compatibility" => ReportExportKind.Compatibility,
        "annual" or "naming" or "detail" => ReportExportKind.Annual,
        "company" or "business" => ReportExportKind.Business,
        _ => ReportExportKind.Natal
    };

    /// <summary>プレビュー用のリクエスト（PDF出力と同じ本文・行）。</summary>
    ReportExportRequest? BuildPreviewRequest(string? kind)
    {
        // The preview writes to the temp folder and includes no day calendar; the PDF export adds
        // one.
        var kindValue = MapPreviewKind(kind);
        // 相性鑑定書は通常の鑑定なしでも作れる。
        if (kindValue == ReportExportKind.Compatibility)
        {
            var compat = BuildCompatibilityExportContent();
            if (compat is null) return null;
            return new ReportExportRequest(compat.Value.SubjectName, "相性鑑定", SelectedRuleSetName, compat.Value.Text, compat.Value.Lines,
                Path.GetTempPath(), kindValue, CurrentProfile(), null, IsTrial, null, null, null, SelectedDesignThemeId);
        }
        // Apart from the compatibility report, a preview needs both a chart and a non-empty draft
        // text.
        if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText)) return null;
        var lines = BuildReportLines(LastChart, MonthlyCycles, YearSeries);
        // Premium版は計算ガイドも載せる。
        if (AppEdition.IsPremium)
            lines = lines.Concat(BuildCalculationGuideReportLines(LastChart)).ToList();
        return new ReportExportRequest(LastChart.Input.DisplayName, ReadingTheme, SelectedRuleSetName, ReadingEditorText ?? PreviewText!, lines,
            Path.GetTempPath(), kindValue, CurrentProfile(),
            Presenter is null ? null : ChartSvgBuilder.BuildForReport(Presenter, _engine), IsTrial, null, null, null,
            SelectedDesignThemeId);
    }

    /// <summary>相性鑑定書の内容（2人の氏名・本文・行リスト）。相性を計算していなければ null。</summary>
    (string SubjectName,string Text,IReadOnlyList<ReadingLineDto> Lines)? BuildCompatibilityExportContent()
    {
        // Both stored charts are required as well as the analysis result. Any missing one yields
        // null.
        var compat = LastCompatibility; if (compat is null) return null;
        if (_lastCompatibilityChartA is null || _lastCompatibilityChartB is null) return null;
        // A blank display name on a chart falls back to the name recorded in the analysis.
        var nameA = string.IsNullOrWhiteSpace(_lastCompatibilityChartA.Input.DisplayName) ? compat.NameA : _lastCompatibilityChartA.Input.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(_lastCompatibilityChartB.Input.DisplayName) ? compat.NameB : _lastCompatibilityChartB.Input.DisplayName;
        var text = _compatibilityTextGenerator.Generate(_lastCompatibilityChartA, _lastCompatibilityChartB, compat);
        var lines = BuildCompatibilityReportLines(_lastCompatibilityChartA, _lastCompatibilityChartB, compat);
        return ($"{nameA}様＆{nameB}様", text, lines);
    }

    [RelayCommand]
    private async Task ExportPdfReportAsync(string? kind = null)
    {
        // This mapping is narrower than MapPreviewKind: "business", "naming" and the other ids not
        // listed here fall back to Natal.
        var kindValue = (kind ?? "").ToLowerInvariant() switch
        {
            "summary" => ReportExportKind.Summary,
            "annual" => ReportExportKind.Annual,
            "compatibility" => ReportExportKind.Compatibility,
            _ => ReportExportKind.Natal
        };
        // 相性鑑定書は通常の鑑定なしでも作れる。
        (string subject, string text, IReadOnlyList<ReadingLineDto> lines)? compat = null;
        if (kindValue == ReportExportKind.Compatibility)
        {
            compat = BuildCompatibilityExportContent();
            if (compat is null) { PdfStatusMessage = "相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。"; return; }
        }
        else if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }
        // 毎回確認する設定なら保存先を選ばせる。
        var saveFolder = PdfSaveFolderDisplay;
        // Cancelling the folder picker ends the export before anything is written or remembered.
        if (AskPdfLocationEachTime)
        {
            var picked = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", saveFolder);
            if (picked is null) { PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。"; return; }
            saveFolder = picked;
        }
        // The chosen folder is stored before the export runs, so it is remembered even if the
        // export fails.
        PdfSaveFolder = saveFolder;
        AppState.SetLastPdfFolder(saveFolder);
        try
        {
            ReportExportRequest request;
            // The pattern matches only when compatibility content was built, which happens only
            // for the compatibility kind.
            if (compat is (var mSubject, var mText, var mLines))
            {
                request = new ReportExportRequest(mSubject, "相性鑑定", SelectedRuleSetName, mText, mLines,
                    saveFolder, kindValue, CurrentProfile(), null, IsTrial,
                    null, null, null, SelectedDesignThemeId);
            }
            else
            {
                // 今月の日運カレンダーを鑑定書に添える。
                var now = DateTime.Now;
                // The calendar covers the current month by the clock, not the chart's reference
                // date.
                var calendarSvg = ChartSvgBuilder.DayCalendarSvg(
                    LuckyDayCalculator.ForMonth(_engine, LastChart, now.Year, now.Month), now.Year, now.Month);
                var calendarCaption = $"{now.Year}年{now.Month}月の日運カレンダー（パーソナルデー）";
                var exportLines = BuildReportLines(LastChart, MonthlyCycles, YearSeries);
                // Premium版は計算ガイドも載せる。
                if (AppEdition.IsPremium)
                    exportLines = exportLines.Concat(BuildCalculationGuideReportLines(LastChart)).ToList();
                request = new ReportExportRequest(LastChart.Input.DisplayName, ReadingTheme, SelectedRuleSetName,
                    ReadingEditorText ?? PreviewText!, exportLines,
                    saveFolder, kindValue, CurrentProfile(),
                    Presenter is null ? null : ChartSvgBuilder.BuildForReport(Presenter, _engine), IsTrial,
                    calendarSvg, calendarCaption, null,
                    SelectedDesignThemeId);
            }
            var result = await _exportPdf.ExecuteAsync(request);
            // The output path is shown on a second line under the result message.
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task PolishReadingTextAsync()
    {
        // The trial block comes first, so the trial edition never reaches the polishing call.
        if (TrialBlocked("AI文章仕上げ")) return;
        var currentText = ReadingEditorText ?? PreviewText;
        if (string.IsNullOrWhiteSpace(currentText))
        {
            StatusMessage = "仕上げ対象の鑑定文がありません。";
            return;
        }
        // The polished text always goes to the editor, even when the input came from the draft
        // text. The status then shows the mode the result reports.
        var result = await _polishText.ExecuteAsync(currentText);
        ReadingEditorText = result.Text;
        StatusMessage = result.Mode;
    }

    // ── 業務（予約・売上） ──
    [RelayCommand]
    private void AddAppointment()
    {
        if (TrialBlocked("予約・売上の登録")) return;
        // Parsing uses the current culture, so the expected format in the message may not be the
        // only one accepted.
        if (!DateTime.TryParse(NewAppointmentDate, out var when)) { StatusMessage = "予約日時は yyyy/MM/dd HH:mm 形式で入力してください。"; return; }
        // A fee that cannot be parsed becomes 0 instead of rejecting the appointment.
        int.TryParse(NewAppointmentFee, out var fee);
        // The name falls back to the selected customer and then to a fixed placeholder.
        var name = string.IsNullOrWhiteSpace(NewAppointmentName) ? (SelectedCustomer?.DisplayName ?? "新規予約") : NewAppointmentName.Trim();
        try
        {
            // DateTimeOffset takes the local offset when the parsed value has no time zone.
            var dto = _createAppointment.ExecuteAsync(new CreateAppointmentRequest(name, new DateTimeOffset(when), fee, NewAppointmentTheme.Trim(), "予約", "")).GetAwaiter().GetResult();
            Appointments.Insert(0, dto);
            RefreshRevenue();
            // Only the name is cleared; the date, fee and theme stay filled in for the next entry.
            NewAppointmentName = "";
            StatusMessage = $"予約「{name}（{when:yyyy/MM/dd HH:mm}）」を登録しました。";
        }
        catch (Exception ex) { StatusMessage = "予約の登録に失敗しました: " + ex.Message; }
    }

    [RelayCommand]
    private void RefreshLuckyDays()
    {
        // The list is cleared before the chart check, so it stays empty until a reading exists.
        LuckyDays.Clear();
        if (LastChart is null) return;
        // Accepts "yyyy/MM" or "yyyy-MM", e.g. "2025-07" gives year 2025, month 7.
        var parts = LuckyMonthText.Split('/', '-');
        // A missing part, non-numeric text, a year outside 1 to 9999 or a month outside 1 to 12
        // falls back to the current month.
        if (parts.Length < 2 || !int.TryParse(parts[0], out var y) || !int.TryParse(parts[1], out var m) || y is < 1 or > 9999 || m is < 1 or > 12)
        { y = DateTime.Now.Year; m = DateTime.Now.Month; }
        foreach (var d in LuckyDayCalculator.ForMonth(_engine, LastChart, y, m)) LuckyDays.Add(d);
    }

    private void LoadPractice()
    {
        try
        {
            // Initialization must finish before listing, and 50 is passed to the list call.
            _initializePractice.ExecuteAsync().GetAwaiter().GetResult();
            Appointments.Clear();
            foreach (var a in _listAppointments.ExecuteAsync(50).GetAwaiter().GetResult()) Appointments.Add(a);
            RefreshRevenue();
        }
        catch { /* 業務データが読めなくても起動は続ける */ }
    }
}
