/*
 * Backs the main window of the app. Observable properties hold the intake form, status texts and
 * export settings. The property-change hooks keep the chart, the selected screen and the
 * navigation list in step: a change to the selected customer, the rule set or any intake field
 * ends in RecomputeChart. Each screen change passes a lock check and a policy check, and either
 * one can send the app to another screen. Commands score naming candidates, look up angel numbers,
 * save rule sets and ask the AI assistant. They also create and delete customers, and creating one
 * is checked against and charged through the credit service.
 */
namespace NumerologyPro.Presentation.ViewModels;

using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.Learning;
using FortuneKit.Presentation.ViewModels;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Learning;
using NumerologyPro.Presentation.Reports;
using NumerologyPro.Presentation.Models;
using NumerologyPro.Presentation.Services;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    [ObservableProperty]
    public partial string TalkScriptStatus { get; set; } = "話すことを使うと、性格診断票、時間軸、巡り診断書、名前見立てから読みやすい説明文を作ります。";

    [ObservableProperty]
    public partial string CycleAlertSummary { get; set; } = "巡り警告は、今の時期に補強したい行動と避けたいずれを短く確認できます。";

    [ObservableProperty]
    public partial string CustomerNote { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReadingHistoryStatus { get; set; } = "保存済みのお客様を選ぶと、以前抽出した性格診断票と性格コメントを履歴として確認できます。";

    [ObservableProperty]
    public partial string? CsvStatus { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string RenameInput { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int RenameScore { get; set; }
    [ObservableProperty]
    public partial string RenameVerdict { get; set; } = "判定ボタンを押してください。";

    [ObservableProperty]
    public partial string RenameStatus { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string EventType { get; set; } = "ライブ・演奏";

    /// <summary>
    /// Held as text bound to an input box. The default status message asks for a span of 1 to 14
    /// days.
    /// </summary>
    [ObservableProperty]
    public partial string EventDays { get; set; } = "3";

    [ObservableProperty]
    public partial string EventDateStatus { get; set; } = "期間を1〜14日で入力して、イベント適日を抽出してください。";

    [ObservableProperty]
    public partial string TakujitsuPdfStatus { get; set; } = string.Empty;

    /// <summary>
    /// Starts as the current month, formatted with the invariant culture as yyyy-MM, so the text
    /// does not depend on the user's regional settings.
    /// </summary>
    [ObservableProperty]
    public partial string UniversalCalendarMonthText { get; set; } = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    [ObservableProperty]
    public partial string? UniversalCalendarSvg { get; set; } = "月暦SVGはまだ作っていません。作った月で国際単位理論暦を見えるために出力します。";

    [ObservableProperty]
    public partial string UniversalCalendarStatus { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? OfficeTextExportStatus { get; set; } = string.Empty;

    /// <summary>
    /// Starts as today in yyyy-MM-dd invariant form. IcsDaysText holds the span as text, "30" by
    /// default.
    /// </summary>
    [ObservableProperty]
    public partial string IcsFromDateText { get; set; } = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    [ObservableProperty]
    public partial string IcsDaysText { get; set; } = "30";

    [ObservableProperty]
    public partial string? IcsExportStatus { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PremiumBatchKindsText { get; set; } = "台帳CSV, Obsidian覚え書き, ICS予定表, 標準月暦Office資料, 国際単位理論暦Office資料, 国際単位理論暦SVG";

    [ObservableProperty]
    public partial string PremiumBatchYearText { get; set; } = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    public partial string? PremiumBatchStatus { get; set; } = "練習版では作れる資料札を8種に絞って表示しています。保存済みのお客様を選ぶと自動で始められます。";

    [ObservableProperty]
    public partial bool IsPremiumBatchRunning { get; set; }


    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // A locked app may only show ManualActivation. Assigning SelectedScreen here re-enters
        // this hook with that value, so the title and nav sync happen on that pass. The return
        // keeps the rejected value from doing them a second time.
        if (IsLocked && value != AppScreen.ManualActivation)
        {
            SelectedScreen = AppScreen.ManualActivation;
            return;
        }

        // A screen the policy rejects falls back to Dashboard through the same re-entry.
        if (!AppScreenPolicy.IsAllowed(value))
        {
            SelectedScreen = AppScreen.Dashboard;
            return;
        }

        OnPropertyChanged(nameof(CurrentScreenTitle));
        SyncNavSelection();
    }

    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        // The delete command depends on having a selection, so its enabled state is refreshed
        // first. Then the intake form is refilled from the new customer, the chart is recomputed
        // and the reading history is reloaded.
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
        ApplyCustomerToIntake(value);
        RecomputeChart();
        RefreshReadingHistory();
    }

    partial void OnSelectedRuleSetIdChanged(string? value)
    {
        OnPropertyChanged(nameof(SelectedRuleSetName));
        RecomputeChart();
    }

    partial void OnIntakeDisplayNameChanged(string? value) => RecomputeChart();

    partial void OnIntakeKanaChanged(string? value)
    {
        // 読みを変えたとき、つづりが空ならヘボン式の案を入れます。
        // お客様が自分でつづりを直したら、そこで止めて邪魔しません。
        if (string.IsNullOrWhiteSpace(IntakeSpelling))
        {
            // Setting IntakeSpelling raises OnIntakeSpellingChanged, which recomputes the chart.
            IntakeSpelling = HepburnRomanizer.ToRomaji(value);
        }
    }

    partial void OnIntakeSpellingChanged(string? value) => RecomputeChart();

    partial void OnIntakeAltSpellingChanged(string? value) => RecomputeChart();

    partial void OnIntakeBirthDateTextChanged(string? value) => RecomputeChart();

    partial void OnIntakeGenderTextChanged(string? value) => RecomputeChart();

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // A change made while _isSyncingNav is set, or one that clears the selection, is ignored.
        // This stops a nav change caused by syncing from setting the screen again.
        if (_isSyncingNav || value is null) return;
        SelectedScreen = value.Screen;
    }

    partial void OnIsLearningModeChanged(bool value)
    {
        StatusMessage = value
            ? "学習モード（教えてモード）をオンにしました。AIが根拠（式・ルール）を示して段階的に説明します。"
            : "学習モードをオフにしました。";
    }

    [RelayCommand]
    private void UpgradeToPro() => UpgradeOrSendToInbox();

    [RelayCommand]
    private void EvaluateNaming()
    {
        // The sample names are appended in every case. The candidate list is therefore never
        // empty, and top[0] below exists even when RenameInput is blank.
        var examples = new[]
        {
            "みさと", "おのともこ", "よしも", "しゅがよしよし", "うまこ",
            "いくらちゃん", "めろんぱん", "かみさまじゅんみ", "えらいまる", "さらぽん"
        };
        // Input is split on newlines and on ASCII, full-width and ideographic commas, trimmed, and
        // stripped of blanks. Duplicates are then removed, ignoring case. For example, "あき、みさと"
        // yields あき plus the ten samples, because the typed みさと merges with the sample one, giving
        // 11 candidates.
        var candidates = (RenameInput ?? string.Empty)
            .Split([Environment.NewLine, "，", ",", "、"], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Concat(examples)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var requestedTypes = new[] { "バンド", "アイドル", "ラジオネーム", "ペンネーム", "作品名" };
        var results = new List<NamingCandidateResult>();
        foreach (var candidate in candidates)
        {
            foreach (var workType in requestedTypes)
            {
                results.Add(_naming.Evaluate(candidate, _options.SelectedRuleSetId, workType));
            }
        }

        // Each candidate is scored once per work type, so 11 candidates give 55 results. Results
        // are ranked by Score, ties are broken by NTripPercent, and only the best 16 are kept.
        // RenameScore and RenameVerdict take the single best result.
        var top = results.OrderByDescending(r => r.Score).ThenByDescending(r => r.NTripPercent).Take(16).ToArray();
        RenameScore = top[0].Score;
        RenameVerdict = top[0].Verdict;
        RenameStatus = $"候補{candidates.Length}件を5種類で比較し、NTRIP適合と18本能ベース・17族細粒度・姓名融合の出現状態を見ました。";
        ResultsView = new CustomerResultsView
        {
            Title = "名前転写の詳細",
            PlainText = string.Join(Environment.NewLine + Environment.NewLine, top.Select(r => _naming.FormatCandidate(r, showTechnicalDetails: false))),
            TechnicalText = string.Join(Environment.NewLine + Environment.NewLine, top.Select(r => _naming.FormatCandidate(r, showTechnicalDetails: true))),
            ExportFileStem = "renamepro-check",
            ShowProductMode = false
        };
        SelectedScreen = AppScreen.NamingWork;
    }

    [RelayCommand]
    private void LookupAngelNumber()
    {
        // With no birth date entered, the date thirty years before today is passed in its place.
        // The summary is shown through CsvStatus as well as in the results view.
        var result = _angelNumbers.Lookup(RenameInput, IntakeBirthDate ?? DateTime.Today.AddYears(-30));
        CsvStatus = result.Summary;
        ResultsView = new CustomerResultsView
        {
            Title = "守護数字の読み解き",
            PlainText = result.Summary,
            TechnicalText = result.Technical,
            ExportFileStem = "angel-number",
            ShowProductMode = false
        };
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        // Guards the direct call path. The command's CanExecute is tied to
        // CanDeleteSelectedCustomer.
        if (SelectedCustomer is null) return;
        _repository.Delete(SelectedCustomer.Id);
        RefreshCustomers();
    }

    [RelayCommand]
    private void ConvertKanaToRomaji()
    {
        IntakeSpelling = HepburnRomanizer.ToRomaji(IntakeKana);
        StatusMessage = "ヘボン式の案で読みを英字読みへ変換しました。";
    }

    [RelayCommand]
    private void Navigate(AppScreen screen) => SelectedScreen = screen;

    [RelayCommand]
    private void SaveUserRuleSet()
    {
        _options.SaveUserRuleSet(UserRuleSetName, UserRuleSetJson);
        StatusMessage = "jsonとして保存しました。";
    }

    [RelayCommand]
    private async Task AskLearningQuestion(string? question)
    {
        // A non-blank argument wins over the bound LearningQuestion. If both are blank, nothing is
        // asked.
        var safeQuestion = string.IsNullOrWhiteSpace(question) ? LearningQuestion : question;
        if (string.IsNullOrWhiteSpace(safeQuestion)) return;

        // CancellationToken.None is passed, so the request cannot be cancelled from here.
        var result = await _ai.AskAsync(_aiSettings, safeQuestion, CreateLearningContext(), CancellationToken.None);
        LearningReply = result.Explanation;
        MarkReaction(result.Explanation.Summary ?? string.Empty, Models.ReactionKind.Neutral);
        StatusMessage = "AI回答を生成しました。";
        // Supporting data is attached only when a customer is selected. Otherwise null is passed.
        RecordToolSupportEvent(
            "learning.ask",
            "教えてモードで根拠付きの回答を作成",
            SelectedCustomer is null ? null : [BuildSupportingData(SelectedCustomer, "learning-ask", "manual", ai: result.Explanation.Summary)]);

        // 教えてモードからは画面遷移はしない。
        // 次の提案を記録する。
        _aiAssistant.RecordSuggestion(LearningContextKeys.NextScreenSuggestion, result.Suggestion);
    }

    [RelayCommand]
    private void CreateCustomer()
    {
        // The balance is checked before anything is saved. If it is short, the user is sent to the
        // Setting screen.
        if (!_creditService.CanSpend(CreditCosts.Customer))
        {
            StatusMessage = CreditMessages.CreditShort;
            SelectedScreen = AppScreen.Setting;
            return;
        }
        // 名前が空のときは「誕生日 + 現在時刻」から一意な下書き名を付ける。
        // 連打しても時刻が進むので重複しにくい。
        var birth = (IntakeBirthDate ?? DateTime.Today).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // An unnamed customer gets a name in the form yyyyMMdd-yyMMdd-HHmmss: the birth date, or
        // today when none is entered, then the current time. Two saves within the same second
        // produce the same name.
        var stamp = DateTime.Now.ToString("yyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var name = string.IsNullOrWhiteSpace(IntakeDisplayName) ? $"{birth}-{stamp}" : IntakeDisplayName;
        var customer = new Customer(
            Guid.NewGuid(),
            name,
            IntakeKana,
            IntakeSpelling,
            IntakeAltSpelling,
            IntakeBirthDate,
            IntakeGender,
            IntakeMemo,
            null,
            DateTimeOffset.Now,
            DateTimeOffset.Now);
        _repository.Save(customer);
        // The selection is taken from the repository's list by Id. First throws if the saved
        // customer is not returned. Setting SelectedCustomer also runs OnSelectedCustomerChanged.
        SelectedCustomer = _repository.GetAll().First(c => c.Id == customer.Id);
        // Credits are spent only after the save and selection. If Spend returns false, the method
        // stops before the support event, the list refresh and the chart update.
        if (!_creditService.Spend(CreditCosts.Customer, AppUsageKeys.CreateCustomer, name))
        {
            StatusMessage = CreditMessages.CreditShort;
            SelectedScreen = AppScreen.Setting;
            return;
        }
        RecordToolSupportEvent(
            "customer.create",
            "お客様情報を保存し、算命学中心星の店主見立てへ渡す台帳を作成",
            [BuildSupportingData(customer, "customer-save", "manual")]);
        RefreshCustomers();
        RecomputeChart();
        // Subscribers get a plain confirmation. Everyone else also sees the remaining credits,
        // read from a second snapshot.
        StatusMessage = _creditService.Snapshot().IsSubscriber
            ? "お客様を保存しました。"
            : $"お客様を保存しました。残り{_creditService.Snapshot().Credits}Pt。";
    }
}
