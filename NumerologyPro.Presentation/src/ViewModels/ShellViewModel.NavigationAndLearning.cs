/*
 * Gates edition features, keeps navigation and screen titles in step with the selected screen, and
 * runs the extra reading commands, each of which reports back through a status string.
 * ApplyTrialRestrictions rebuilds the navigation and rule-set lists whenever activation state
 * changes, and pulls the selected rule set and intake birth date back into what the edition
 * allows. Setting LastChart triggers RefreshPresenter, which rebuilds the presenter, lucky days
 * and explanation steps, so the current chart is the shared state behind the learning screen and
 * the assistant prompt. BuildAssistantSystemPrompt assembles grounding text from the rule summary,
 * keyword-matched guide, glossary and learning entries, the chart summary and its derivation
 * steps.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using NumerologyPro.Application.Readings;
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Models;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Text;
using FortuneKit.Application.Practice;
using FortuneKit.Licensing;

namespace NumerologyPro.Presentation.ViewModels;

public partial class ShellViewModel
{
    // ---- 体験版の制限 ----
    private void ApplyTrialRestrictions()
    {
        // Read once, so the navigation, rule-set and date steps below all work from the same
        // edition state.
        var trial = IsTrial;
        // Cleared and refilled in place, so anything bound to the collection sees the swap through
        // its change notifications.
        NavItems.Clear();
        foreach (var item in trial ? TrialNavItems : EditionNavItems)
        {
            NavItems.Add(item);
        }

        // Materialised once, so the trial Take(1) and the full listing come from the same
        // snapshot.
        var allRuleSets = _getRuleSets.Execute().ToList();
        RuleSets.Clear();
        // 体験版では先頭の流派だけを選べる
        IEnumerable<RuleSetOptionDto> available = trial ? allRuleSets.Take(1) : allRuleSets;
        foreach (var r in available)
        {
            RuleSets.Add(new RuleSetViewItem(r.RuleSetId, r.DisplayName, r.Description, r.Editable));
        }
        // A selection no longer in the list, such as a second school after a switch to trial,
        // falls back to the first entry; an empty list leaves the selection untouched.
        if (RuleSets.Count > 0 && !RuleSets.Any(r => r.RuleSetId == SelectedRuleSetId))
        {
            SelectedRuleSetId = RuleSets[0].RuleSetId;
        }

        if (trial)
        {
            // A birth date that does not parse or that the trial policy rejects is replaced by the
            // policy default, written in yyyy/MM/dd form.
            if (!TryParseDate(IntakeBirthDateText, out var birthDate) || !TrialInputPolicy.IsAllowed(birthDate))
            {
                IntakeBirthDateText = TrialInputPolicy.DefaultDate.ToString("yyyy/MM/dd");
            }
        }

        // These computed properties depend on edition state, so their change is raised by name
        // here.
        OnPropertyChanged("IsTrialBannerVisible");
        OnPropertyChanged("TrialNoticeText");
        OnPropertyChanged("CanEditInput");
    }

    private string ApplyTrialTextNotice(string text)
    {
        // The full edition and null or empty text come back unchanged, so the footer is never
        // appended to empty output.
        if (!IsTrial || string.IsNullOrEmpty(text))
        {
            return text;
        }
        return text + TrialTextFooterNotice;
    }

    /// <summary>
    /// Every activation change reruns the whole restriction pass, so moving between editions
    /// rebuilds navigation and lists at once.
    /// </summary>
    protected override void OnActivationStateChanged() => ApplyTrialRestrictions();

    // ---- 鑑定（相性・バッチ・人生史） ----
    public ObservableCollection<string> QualityWarnings { get; } = new();

    public ObservableCollection<RuleSetComparisonRowDto> RuleSetComparisonRows { get; } = new();

    public NumerologyChart? LastChart
    {
        get => _lastChart;
        private set
        {
            // SetProperty returns false for an equal value, so assigning the same chart again does
            // not rebuild the presenter.
            if (SetProperty(ref _lastChart, value))
            {
                RefreshPresenter();
            }
        }
    }

    public CompatibilityResult? LastCompatibility
    {
        get => _lastCompatibility;
        private set => SetProperty(ref _lastCompatibility, value);
    }

    public IReadOnlyList<CycleRowDto>? MonthlyCycles { get; private set; }

    public IReadOnlyList<PersonalYearPoint>? YearSeries { get; private set; }

    /// <summary>予約。</summary>
    public ObservableCollection<AppointmentDto> Appointments { get; } = new();

    /// <summary>開運日・忌み日。</summary>
    public ObservableCollection<LuckyDay> LuckyDays { get; } = new();

    /// <summary>相性相関図で選ぶ鑑定済み顧客。</summary>
    public ObservableCollection<SelectableMember> GroupMembers { get; } = new();

    /// <summary>相性相関図の関係値。</summary>
    public ObservableCollection<GroupPair> GroupPairs { get; } = new();

    /// <summary>売上集計。</summary>
    public ObservableCollection<MonthlyRevenueDto> MonthlyRevenue { get; } = new();

    // ---- ナンバーズ登場（数字当たり） ----
    /// <summary>数字当たりの結果。</summary>
    public ObservableCollection<LuckyDay> NumberDayResults { get; } = new();

    /// <summary>相性相関図ビュー用の関係値。</summary>
    public IReadOnlyList<GroupPair> GroupEdges => GroupPairs;

    /// <summary>ネーミング数秘の判定結果。</summary>
    public ObservableCollection<NamingCandidate> NamingResults { get; } = new();

    /// <summary>
    /// EvaluateNaming picks business mode by the prefix of the second option, so a reworded option
    /// must keep that prefix.
    /// </summary>
    public IReadOnlyList<string> NamingModeOptions { get; } = new[] { "本人の名（家族名で）", "ビジネス（屋号・商用ドメイン）" };

    [RelayCommand]
    private void EvaluateNaming()
    {
        NamingResults.Clear();
        var businessMode = NamingMode.StartsWith("ビジネス", StringComparison.Ordinal);
        // 入力は改行・読点で分割し、空行・前後の空白を落とす
        var candidates = (NamingInput ?? "")
            .Replace("\r\n", "\n")
            .Split(new[] { '\n', ',', '、' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
        // For example, "Aki、Ken\r\n\r\n Mio " yields Aki, Ken and Mio; only blank or
        // separator-only input reaches this early return.
        if (candidates.Count == 0)
        {
            NamingStatus = "候補を1行に1つ入力してください（ローマ字）。";
            return;
        }
        // The target is kept only for 1 to 9 or the master numbers 11, 22 and 33; input such as
        // "10" or "abc" becomes null, so no target is passed.
        int? target = int.TryParse(NamingTargetNumber.Trim(), out var t)
            && (t is >= 1 and <= 9 or 11 or 22 or 33) ? t : null;
        // ビジネス評価には本人ライフパスを渡さない
        int? owner = businessMode || !NamingUseOwnerLifePath || LastChart is null ? null : LastChart.LifePath.Value;
        // In personal mode the owner's life path is passed only when that option is on and a chart
        // exists; results are added in the order the evaluator returns them.
        var results = _executeReading.EvaluateNaming(candidates, SelectedRuleSetId, target, owner, businessMode);
        foreach (var r in results) NamingResults.Add(r);
        // The null-forgiving LastChart access holds because owner is non-null only when LastChart
        // was present.
        NamingStatus = businessMode
            ? $"{NamingResults.Count} 件のビジネス候補を評価しました。"
            : $"{NamingResults.Count} 件の名前候補を評価しました"
              + (owner is not null ? $"（本人ライフパス{LastChart!.LifePath.Label}との調和を判定）。" : "。")
              + (target is not null ? $" 目標ナンバー{target} と一致する候補を上位に表示。" : "");
    }

    [RelayCommand]
    private void LookupAngelNumber()
    {
        // A query the catalog does not hold yields null, which produces the hint to try repeated
        // or sequential digits.
        var entry = AngelNumberCatalog.Find(AngelQuery);
        AngelResult = entry is null
            ? $"「{AngelQuery}」は辞典に未収録です。ゾロ目（111・222…）や連番（1234・1212）でお試しください。"
            : $"{entry.Number}（{entry.Title}）\n{entry.Meaning}";
    }

    /// <summary>入力フォームの性別選択肢。</summary>
    public IReadOnlyList<string> GenderOptions { get; } = new[] { "女性", "男性", "その他" };
    public IReadOnlyList<MasterRow> MasterRows { get; }
    public IReadOnlyList<GlossaryEntry> GlossaryRows { get; }
    public IReadOnlyList<LuckyRow> LuckyRows { get; }
    public IReadOnlyList<AngelRow> AngelRows { get; }
    public IReadOnlyList<string> ReadingThemeOptions { get; }

    // ユーザー定義流派の編集肢と状態
    public IReadOnlyList<string> UserLetterMapOptions { get; } = RuleSetAxisLabels.Labels(RuleSetAxisLabels.LetterMap);
    public IReadOnlyList<string> UserMasterNumberOptions { get; } = RuleSetAxisLabels.Labels(RuleSetAxisLabels.MasterNumber);
    public IReadOnlyList<string> UserYClassificationOptions { get; } = RuleSetAxisLabels.Labels(RuleSetAxisLabels.YClassification);
    public IReadOnlyList<string> UserLifePathOptions { get; } = RuleSetAxisLabels.Labels(RuleSetAxisLabels.LifePath);
    public IReadOnlyList<string> UserKarmicDebtOptions { get; } = RuleSetAxisLabels.Labels(RuleSetAxisLabels.KarmicDebt);
    public IReadOnlyList<string> UserBirthdayNumberOptions { get; } = RuleSetAxisLabels.Labels(RuleSetAxisLabels.BirthdayNumber);
    public IReadOnlyList<string> UserPersonalCycleOptions { get; } = RuleSetAxisLabels.Labels(RuleSetAxisLabels.PersonalCycle);

    /// <summary>
    /// Screens with no navigation entry of their own map to the entry they are shown under, so the
    /// highlight stays on that parent.
    /// </summary>
    private void SyncNavSelection()
    {
        var target = SelectedScreen switch
        {
            AppScreen.ChartDetails => AppScreen.ChartWorkbench,   // 詳細はコアナンバー内の表示
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings, // マスタ管理は流派設定内の表示
            AppScreen.FirstRunDiagnostics or AppScreen.ManualActivation => AppScreen.Dashboard,
            _ => SelectedScreen,
        };
        // The flag marks the selection change as coming from this sync, and the finally clears it
        // even if the assignment throws.
        _isSyncingNav = true;
        // When no entry matches the target, for example a screen missing from the trial list, the
        // selection becomes null.
        try { SelectedNavItem = NavItems.FirstOrDefault(n => n.Screen == target); }
        finally { _isSyncingNav = false; }
    }

    private void RefreshPresenter()
    {
        // The presenter captures YearSeries and MonthlyCycles as they are now, so series set after
        // LastChart are not seen until the next refresh.
        Presenter = _lastChart is null ? null : new ChartPresenter(_lastChart, YearSeries, MonthlyCycles);
        // Lucky days are recomputed only while a chart exists; explanation steps are refreshed
        // either way.
        if (_lastChart is not null && LuckyDays is not null) RefreshLuckyDays();
        RefreshExplanationSteps();
    }

    /// <summary>
    /// The fallback name appears when the selected id matches no listed rule set, for example
    /// before the list is filled.
    /// </summary>
    public string SelectedRuleSetName =>
        RuleSets.FirstOrDefault(r => r.RuleSetId == SelectedRuleSetId)?.DisplayName ?? "ピタゴラス式標準";

    /// <summary>
    /// Any screen without its own title falls back to ProductName.
    /// </summary>
    public string CurrentScreenTitle => ScreenTitle(SelectedScreen);

    private string ScreenTitle(AppScreen screen) => screen switch
    {
        AppScreen.FirstRunDiagnostics => "初回起動・自動診断",
        AppScreen.ManualActivation => "手動認証（オフライン認証）",
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.CustomerManagement => "顧客管理",
        AppScreen.IntakeExecution => "鑑定入力・鑑定実行",
        AppScreen.ChartWorkbench => "コアナンバー（命数盤）",
        AppScreen.ChartDetails => "カルミック・数字分布",
        AppScreen.FortuneCycles => "年運・月運・周期",
        AppScreen.RuleSetComparison => "流派比較鑑定",
        AppScreen.Compatibility => "相性鑑定",
        AppScreen.ReadingTextEditor => "鑑定文エディタ",
        AppScreen.PdfReport => "PDF鑑定書作成",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.UniversalCalendar => "世界数暦（世の中全体の流れ）",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット",
        AppScreen.MailReadingPack => "メール鑑定パック",
        AppScreen.PresentationMode => "プレゼンモード",
        AppScreen.LibraryViewer => "解説文庫ビューア",
        AppScreen.RuleSetSettings => "流派ルール設定",
        AppScreen.MasterDataManagement => "マスタ管理",
        AppScreen.Practice => "予約・売上・開運日",
        AppScreen.Naming => "ネーミング数秘（命名・改名・屋号）",
        AppScreen.TalkScript => "トークスクリプト（鑑定台本）",
        AppScreen.NumberDictionary => "数の意味事典",
        AppScreen.Learning => "学習・計算の根拠（段階解説）",
        AppScreen.AiAssistant => "AIアシスタント（使い方・用語の案内）",
        AppScreen.SocialPost => "SNS投稿下書き",
        AppScreen.Settings => "設定・バックアップ・ライセンス",
        _ => ProductName,
    };

    public bool CanDeleteSelectedCustomer => SelectedCustomer is not null;

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        var target = SelectedCustomer;
        if (target is null) return;

        // Declining the dialog returns before anything is deleted or changed.
        if (!_confirmationDialog.Confirm(
                "顧客の削除",
                $"顧客「{target.DisplayName}」を削除します。\n" +
                "この顧客の鑑定履歴もすべて削除され、元に戻せません。\n\n" +
                "削除してよろしいですか？"))
        {
            return;
        }

        try
        {
            // The asynchronous delete is blocked on synchronously and cannot be cancelled, so the
            // command returns only once the store call finishes.
            _deleteCustomer.ExecuteAsync(target.CustomerId, CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // On failure the customer stays in the list and stays selected; only the message
            // changes.
            StatusMessage = $"顧客の削除に失敗しました: {ex.Message}";
            return;
        }

        // The list and the group picker change only after the store delete succeeded; selection
        // moves to the first remaining customer, or null when none remain.
        Customers.Remove(target);
        foreach (var member in GroupMembers.Where(m => m.Customer == target).ToList()) GroupMembers.Remove(member);
        SelectedCustomer = Customers.FirstOrDefault();
        StatusMessage = $"顧客「{target.DisplayName}」を削除しました。";
    }

    [RelayCommand]
    private void ConvertKanaToRomaji()
    {
        // A null, empty or whitespace result, such as input with no kana, leaves the existing
        // spelling untouched.
        var romaji = HepburnRomanizer.ToRomaji(IntakeKana);
        if (string.IsNullOrWhiteSpace(romaji))
        {
            StatusMessage = "ふりがな（ひらがな・カタカナ）を入力してから変換してください。";
            return;
        }

        // Overwrites any spelling already typed, which the message invites the user to adjust.
        IntakeSpelling = romaji;
        StatusMessage = $"ヘボン式つづり案「{romaji}」を入れました。表記の癖（OH・英名など）があれば修正してください。";
    }

    [RelayCommand]
    private void Navigate(AppScreen screen) => SelectedScreen = screen;

    // ---- ユーザー定義流派（コアの計算ルール7項目を画面から自由に編集） ----

    private void LoadUserRuleSet()
    {
        // Each stored axis value is turned back into its display label for the selectors, the
        // reverse of the parsing in SaveUserRuleSet.
        var p = _getUserRuleSet.Execute();
        UserLetterMap = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.LetterMap, p.LetterMap);
        UserMasterNumber = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.MasterNumber, p.MasterNumber);
        UserYClassification = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.YClassification, p.YClassification);
        UserLifePath = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.LifePath, p.LifePath);
        UserKarmicDebt = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.KarmicDebt, p.KarmicDebt);
        UserBirthdayNumber = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.BirthdayNumber, p.BirthdayNumber);
        UserPersonalCycle = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.PersonalCycle, p.PersonalCycle);
    }

    [RelayCommand]
    private void SaveUserRuleSet()
    {
        // In trial mode this stops before any profile is built or saved.
        if (TrialBlocked("ユーザー定義流派の保存"))
        {
            return;
        }

        // The id "USER_DEFINED" is the same one compared below; each selected label is parsed back
        // into its axis value.
        var profile = new CalculationProfile(
            "USER_DEFINED",
            "ユーザー定義",
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.LetterMap, UserLetterMap),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.MasterNumber, UserMasterNumber),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.YClassification, UserYClassification),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.LifePath, UserLifePath),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.KarmicDebt, UserKarmicDebt),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.BirthdayNumber, UserBirthdayNumber),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.PersonalCycle, UserPersonalCycle));
        _saveUserRuleSet.Execute(profile);
        // The local time in HH:mm shows when the last save happened.
        UserRuleSetStatus = $"ユーザー定義流派を保存しました（{DateTime.Now:HH:mm}）。鑑定で『ユーザー定義』を選ぶと反映されます。";
        StatusMessage = "ユーザー定義流派を保存しました。";

        // ユーザー定義が選択中なら、すぐ反映しておく
        if (SelectedRuleSetId == "USER_DEFINED")
        {
            // Only the active user-defined school forces a recompute; charts made under other
            // schools are left as they are.
            RecomputeChart();
        }
    }

    // ---- 計算の根拠（段階解説・FAQ） ----
    public ObservableCollection<LearningStepRow> ExplanationSteps { get; } = new();
    public IReadOnlyList<LearningFaqRow> LearningFaqRows { get; } = MasterCatalog.LearningFaq;

    private void RefreshExplanationSteps()
    {
        if (ExplanationSteps is null)
        {
            return; // 初回の計算は、後段の学習ビュー初期化より前に走る
        }
        ExplanationSteps.Clear();
        // With no chart the step list stays empty and the headline prompts the user to run a
        // reading.
        if (_lastChart is null)
        {
            LearningHeadline = "鑑定を実行すると、その方の数が「なぜそうなったのか」を順番に解説します。";
            return;
        }
        // Steps are added in the order Explain yields them, and the headline range follows the
        // count, so seven steps read as 1〜7.
        foreach (var step in NumerologyPro.Application.Learning.CalculationExplainer.Explain(_lastChart))
        {
            ExplanationSteps.Add(new LearningStepRow(step.Index, step.Title, step.Rule, step.Derivation, step.Result));
        }
        LearningHeadline = $"{_lastChart.Input.DisplayName}様（つづり {_lastChart.NormalizedSpelling}）の計算過程を、確定値に沿って手順1〜{ExplanationSteps.Count}で解説します。";
    }

    /// <summary>学習Q&amp;Aのボタンから根拠解説モードで質問する。</summary>
    [RelayCommand]
    private async Task AskLearningQuestion(string question)
    {
        // The trial check comes first, so a blocked request neither switches screens nor fills the
        // chat input.
        if (TrialBlocked("AIアシスタント"))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(question))
        {
            return;
        }
        // Learning mode is set before sending, so BuildAssistantSystemPrompt emits the
        // step-by-step instructions for this question.
        IsLearningMode = true;
        SelectedScreen = AppScreen.AiAssistant;
        ChatInput = question;
        // Awaiting the shared send command keeps this command running until the chat round
        // finishes.
        await SendChatCommand.ExecuteAsync(null);
    }

    protected override string BuildAssistantSystemPrompt(string question)
    {
        // Sections go in a fixed order: role and rules, rule summary, the matched guide, glossary
        // and learning entries, the chart summary, then the derivation steps.
        var sb = new StringBuilder();
        sb.AppendLine("あなたは数秘術鑑定ソフト『数秘術プロ鑑定ソフト』に組み込まれた、親切な日本語アシスタントです。");
        // Learning mode asks for a stepwise explanation of about four to eight sentences;
        // otherwise answers are held to two to four sentences grounded in the listed sections.
        if (IsLearningMode)
        {
            sb.AppendLine("【学習モード（教えてモード）】初学者にも分かるように、根拠（式・数秘術のルール）を示しながら、計算の手順を段階的に教えてください。");
            sb.AppendLine("『なぜこの数になるのか』を、下の【計算ルール】と【今回の導出手順】の実際の数値に沿って、噛み砕いて順を追って説明してください（目安4〜8文・箇条書き可）。");
        }
        else
        {
            sb.AppendLine("下の【計算ルール】【ガイド】【用語辞典】【今の鑑定】【今回の導出手順】に書かれた範囲だけを根拠に、質問に直接関係することだけを簡潔に（目安2〜4文）答えてください。");
        }
        sb.AppendLine("質問と関係のない機能の説明を混ぜないこと。根拠に無いことは推測せず、『鑑定結果の画面をご確認ください』『販売者へお問い合わせください』と案内すること。");
        sb.AppendLine("対象者の数（ライフパス等）を引用するときは【今の鑑定】に書かれた値だけをそのまま使い、新しい数値を作らないこと。用語の意味だけを聞かれたら対象者の数には触れないこと。");
        sb.AppendLine("エンジェルナンバーは個人に固定された数ではなく、ふと目にした数字のメッセージです。対象者のコアナンバーをエンジェルナンバーと呼ばないこと。ラッキーカラー・曜日・アイテムは【今の鑑定】のラッキー要素に書かれた値だけを使い、新しく作らないこと。");
        sb.AppendLine("新しい運勢の予言や断定はしないこと。占いの最終的な判断はアプリの計算結果が正です。敬体で答えること。");
        sb.AppendLine();

        sb.AppendLine("【計算ルール（数秘術の要約）】");
        sb.AppendLine(NumerologyRuleSummary);
        sb.AppendLine();

        // A section with no matches is left out entirely, so no empty heading is sent.
        var faq = SelectRelevantFaq(question);
        if (faq.Count > 0)
        {
            sb.AppendLine("【ガイド（アプリの使い方）】");
            foreach (var e in faq)
            {
                sb.AppendLine("・" + e);
            }
            sb.AppendLine();
        }

        var glossary = SelectRelevantGlossary(question);
        if (glossary.Count > 0)
        {
            sb.AppendLine("【用語辞典】");
            foreach (var (term, def) in glossary)
            {
                sb.AppendLine($"・{term}：{def}");
            }
            sb.AppendLine();
        }

        var notes = SelectRelevantLearningFaq(question);
        if (notes.Count > 0)
        {
            sb.AppendLine("【学習Q&A（根拠の解説）】");
            foreach (var (q, a) in notes)
            {
                sb.AppendLine($"・Q.{q} → {a}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("【今の鑑定(表示中のコアナンバー)】");
        sb.AppendLine(CurrentChartSummaryForAi());

        // The derivation section is added only when a chart exists; without one the model sees
        // only the chart summary.
        if (_lastChart is not null)
        {
            sb.AppendLine();
            sb.AppendLine("【今回の導出手順（この鑑定の実値での計算過程）】");
            sb.AppendLine(NumerologyPro.Application.Learning.CalculationExplainer.ToGroundingText(_lastChart));
        }
        return sb.ToString();
    }

    private static List<(string Question, string Answer)> SelectRelevantLearningFaq(string question)
    {
        // An entry's score is the number of LearningKeywords found, by ordinal match, in both the
        // question and the entry's question; two shared keywords score 2, and the top three are
        // kept, with ties in catalog order.
        var hits = MasterCatalog.LearningFaq
            .Select(e => (e.Question, e.Answer,
                Score: LearningKeywords.Count(k => question.Contains(k, StringComparison.Ordinal) && e.Question.Contains(k, StringComparison.Ordinal))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(3)
            .Select(x => (x.Question, x.Answer))
            .ToList();
        // With no keyword hit, a question asking why, how, for steps or for a reason gets the
        // first three catalog entries; any other question gets an empty list, and the section is
        // omitted.
        if (hits.Count == 0
            && (question.Contains("なぜ", StringComparison.Ordinal) || question.Contains("どうして", StringComparison.Ordinal)
                || question.Contains("教えて", StringComparison.Ordinal) || question.Contains("手順", StringComparison.Ordinal)
                || question.Contains("理由", StringComparison.Ordinal)))
        {
            hits = MasterCatalog.LearningFaq.Take(3).Select(e => (e.Question, e.Answer)).ToList();
        }
        return hits;
    }
}
