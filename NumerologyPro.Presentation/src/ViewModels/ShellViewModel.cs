/*
 * Main shell view model that holds the injected use cases, exporters and observable form and
 * status state that the UI binds to, and switches behaviour by edition and activation.
 * ProductName, the sidebar labels and PdfDesignThemeOptions read AppEdition on every get; the
 * premium theme list spreads the base DesignThemeOptions and appends two premium-only designs.
 * ApplyTrialStateForRender runs in a fixed order: clear activation, load customers, select the
 * first, overwrite the intake form with the sample, then recompute the chart synchronously. When
 * IsActivated or IsTrial changes, OnShellPropertyChanged re-raises the derived flags and, on
 * activation, reloads customers. TrialBlocked is the per-feature gate that commands call before
 * doing work.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Models;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Application.Operations;

namespace NumerologyPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneKit.Presentation.ViewModels.FortuneShellViewModelBase
{
    public const int TrialCustomerLimit = 5;

    /// <summary>
    /// Readonly collaborators, so each can be assigned only during construction and is shared by
    /// every command of this view model.
    /// </summary>
    private readonly GetUserRuleSetUseCase _getUserRuleSet;
    private readonly SaveUserRuleSetUseCase _saveUserRuleSet;
    private readonly GetRuleSetsUseCase _getRuleSets;
    private readonly FortuneKit.Application.Customers.InitializeCustomerStoreUseCase _initializeCustomerStore;
    private readonly FortuneKit.Application.Customers.SearchCustomersUseCase _searchCustomers;
    private readonly FortuneKit.Application.Customers.CreateCustomerUseCase _createCustomer;
    private readonly FortuneKit.Application.Customers.CreateReadingSessionUseCase _createReadingSession;
    private readonly NumerologyPro.Application.Readings.ExecuteReadingUseCase _executeReading;
    private readonly NumerologyPro.Application.Readings.ICompatibilityReadingTextGenerator _compatibilityTextGenerator;
    private readonly FortuneKit.Application.Operations.ExportPdfReportUseCase _exportPdf;
    private readonly FortuneKit.Application.Operations.IReadingReportPreviewer _previewer;
    private readonly FortuneKit.Application.Customers.DeleteCustomerUseCase _deleteCustomer;
    private readonly FortuneKit.Presentation.Services.IConfirmationDialog _confirmationDialog;
    private readonly FortuneKit.Application.Operations.PolishReadingTextUseCase _polishText;
    private readonly FortuneKit.Application.Practice.InitializePracticeStoreUseCase _initializePractice;
    private readonly FortuneKit.Application.Practice.CreateAppointmentUseCase _createAppointment;
    private readonly FortuneKit.Application.Practice.ListAppointmentsUseCase _listAppointments;
    private readonly FortuneKit.Application.Practice.GetRevenueSummaryUseCase _getRevenue;
    private readonly FortuneKit.Application.Practice.GetMonthlyRevenueUseCase _getMonthlyRevenue;
    private readonly INumerologyCalculationEngine _engine;
    private readonly ISpellingStore _spellingStore;
    private readonly FortuneKit.Application.Customers.ListReadingSessionsUseCase _listReadingSessions;
    private readonly ICustomerNoteStore _noteStore;
    private readonly ITakujitsuReportPdfExporter _takujitsuPdfExporter;
    private readonly ITextReportExporter _textReportExporter;
    private readonly IIcsExporter _icsExporter;
    private readonly IKaiunTechoPdfExporter _kaiunTechoPdfExporter;
    private readonly IDiffReportPdfExporter _diffReportPdfExporter;
    private readonly IMonthlyDeepReportPdfExporter _monthlyDeepReportPdfExporter;
    /// <summary>
    /// Most recent chart and compatibility results, kept as plain nullable fields; anything that
    /// reads them must handle null before a chart has been computed.
    /// </summary>
    private NumerologyChart? _lastChart;
    private CompatibilityResult? _lastCompatibility;
    private NumerologyChart? _lastCompatibilityChartA;
    private NumerologyChart? _lastCompatibilityChartB;

    /// <summary>体験版の鑑定文・AI下書きに付ける製品版の案内。</summary>
    private const string TrialTextFooterNotice =
        "\n\n────────\n※体験版では、コアナンバーと鑑定文の閲覧までをお試しいただけます。" +
        "PDF鑑定書・年運・相性鑑定・ネーミング数秘・顧客管理は製品版の機能です。";

    /// <summary>
    /// The generated SelectedScreen property is the single switch for the visible screen;
    /// UpgradeToPro and the three Navigate overrides all work by assigning it.
    /// </summary>
    [ObservableProperty] private AppScreen _selectedScreen = AppScreen.Dashboard;
    [ObservableProperty] private CustomerListItem? _selectedCustomer;
    [ObservableProperty] private CustomerListItem? _selectedCompatibilityCustomerB;
    [ObservableProperty] private string _selectedRuleSetId = RuleSetIds.PythagoreanBase;

    // 受付フォーム
    [ObservableProperty] private string _intakeDisplayName = "掲示 太郎";
    /// <summary>
    /// These defaults apply outside the trial; EnforceTrialSample overwrites every intake field
    /// with a different sample.
    /// </summary>
    [ObservableProperty] private string _intakeKana = "けいじ たろう";
    [ObservableProperty] private string _intakeSpelling = "KEIJI TARO";
    [ObservableProperty] private string _intakeAltSpelling = "";
    /// <summary>
    /// Birth date is held as text in yyyy/MM/dd, the same pattern EnforceTrialSample uses when it
    /// formats the trial default date.
    /// </summary>
    [ObservableProperty] private string _intakeBirthDateText = "1990/05/12";
    [ObservableProperty] private string _intakeGenderText = "男";
    [ObservableProperty] private string _readingTheme = "総合鑑定";

    // 下書き画面（プレビュー）
    [ObservableProperty] private string _previewText = string.Empty;
    [ObservableProperty] private string _readingEditorText = string.Empty;
    [ObservableProperty] private string _numberDayQuery = string.Empty;
    [ObservableProperty] private string _numberDayMonths = string.Empty;
    [ObservableProperty] private string _mailDraftText = string.Empty;
    [ObservableProperty] private string _jsonExportStatus = string.Empty;
    [ObservableProperty] private string _groupSummary = string.Empty;
    [ObservableProperty] private string _revenueSummaryText = string.Empty;
    [ObservableProperty] private string _newAppointmentName = string.Empty;
    /// <summary>
    /// Captured once when the object is built, so the suggested appointment time stays fixed while
    /// the app runs; in a custom format the slash becomes the current culture's date separator.
    /// </summary>
    [ObservableProperty] private string _newAppointmentDate = DateTimeOffset.Now.ToString("yyyy/MM/dd HH:mm");
    [ObservableProperty] private string _newAppointmentFee = "0";
    [ObservableProperty] private string _newAppointmentTheme = "対面鑑定";
    [ObservableProperty] private string _luckyMonthText = string.Empty;
    /// <summary>
    /// Naming inputs stay as text, including the target number "1", until a command converts them.
    /// </summary>
    [ObservableProperty] private string _namingMode = "本人の名（家族名で）";
    [ObservableProperty] private string _namingInput = string.Empty;
    [ObservableProperty] private string _namingTargetNumber = "1";
    [ObservableProperty] private bool _namingUseOwnerLifePath = true;
    [ObservableProperty] private string _namingStatus = string.Empty;
    [ObservableProperty] private string _angelQuery = string.Empty;
    [ObservableProperty] private string _angelResult = string.Empty;
    /// <summary>
    /// Stays null until the first chart exists; RefreshPresenter rebuilds it whenever LastChart
    /// changes.
    /// </summary>
    [ObservableProperty] private ChartPresenter? _presenter;

    /// <summary>サイドバーの大項目ナビ</summary>
    [ObservableProperty]
    private NavItem? _selectedNavItem;

    // 個人ルール設定
    [ObservableProperty] private string _userLetterMap = "ピタゴラス";
    /// <summary>
    /// The personal rule options are kept as display labels such as "11•22•33保持" rather than as
    /// enum values.
    /// </summary>
    [ObservableProperty] private string _userMasterNumber = "11•22•33保持";
    [ObservableProperty] private string _userYClassification = "子音";
    [ObservableProperty] private string _userLifePath = "全桁一括";
    [ObservableProperty] private string _userKarmicDebt = "記録する";
    [ObservableProperty] private string _userBirthdayNumber = "常時算出";
    [ObservableProperty] private string _userPersonalCycle = "暦年区切り";
    [ObservableProperty] private string _userRuleSetStatus = string.Empty;
    private bool _isSyncingNav;

    // 数秘術学習モード
    [ObservableProperty] private string _learningHeadline = string.Empty;
    /// <summary>
    /// Generated IsLearningMode property with change notification, next to the learning headline
    /// text.
    /// </summary>
    [ObservableProperty] private bool _isLearningMode;

    /// <summary>数秘術の計算ルール要約。AIの回答に計算根拠を示すためのもの。</summary>
    private const string NumerologyRuleSummary =
        "数秘術（本ソフト標準＝ピタゴラス式・既存Excel版互換）の計算ルール:\n" +
        "・文字→数字: アルファベット順を9で割った余り+1（A=1〜I=9 / J=1〜R=9 / S=1〜Z=8）。母音(A・E・I・O・U)=ソウル、子音=パーソナリティ。Yは標準で常に子音（流派軸で変更可）。カルデア式は別表(1〜8)。\n" +
        "・還元: 2桁以上は各桁を足して1桁（数字根）まで縮める。ただし11・22・33はマスターナンバーとして保持（還元しない）。\n" +
        "・ライフパス: 生年月日 yyyymmdd の全桁を一括合算して還元（標準）。\n" +
        "・ディスティニー=名前の全文字合計／ソウル=母音だけの合計／パーソナリティ=子音だけの合計／バースデー=生日／マチュリティ=ライフパス還元値+ディスティニー還元値、をそれぞれ還元。\n" +
        "・カルミックデット: 還元過程に13・14・16・19が現れたら記録。\n" +
        "・パーソナルイヤー: 生まれ月+生まれ日+対象年 の各桁合計を還元（暦年区切り）。1→9の9年周期。\n" +
        "・数字分布: 名前に最多の数=ヒドゥンパッション、現れない数=カルミックレッスン（欠落数）。";

    // プレビュー更新状態
    [ObservableProperty] private bool _isPreviewBusy;
    [ObservableProperty] private string? _previewStatus;
    /// <summary>
    /// Plain field, not observable, so changing the preview kind raises no notification by itself;
    /// it defaults to the composite report.
    /// </summary>
    private string _previewKind = PreviewReportKind.Composite;

    // 数秘術事典
    [ObservableProperty] private NumberDictionaryEntry? _selectedDictionaryEntry;
    [ObservableProperty] private string _talkScriptText = string.Empty;
    [ObservableProperty] private string _talkScriptStatus = string.Empty;
    [ObservableProperty] private string _cycleAlertSummary = string.Empty;
    [ObservableProperty] private string _customerNote = string.Empty;
    [ObservableProperty] private string _readingHistoryStatus = string.Empty;
    [ObservableProperty] private string _csvStatus = string.Empty;
    [ObservableProperty] private string _renameInput = string.Empty;
    [ObservableProperty] private int _renameScore;
    [ObservableProperty] private string _renameVerdict = string.Empty;
    [ObservableProperty] private string _renameStatus = string.Empty;
    [ObservableProperty] private string _eventType = "開業";
    /// <summary>
    /// Event day candidates are one string with "•" separators, not a list.
    /// </summary>
    [ObservableProperty] private string _eventDays = "7•9•11";
    [ObservableProperty] private string _eventDateStatus = string.Empty;
    [ObservableProperty] private string _takujitsuPdfStatus = string.Empty;
    [ObservableProperty] private string _universalCalendarMonthText = string.Empty;
    [ObservableProperty] private string _universalCalendarSvg = string.Empty;
    [ObservableProperty] private string _universalCalendarStatus = string.Empty;
    /// <summary>
    /// Plain nullable field, so it stays null until a reading subject is set and is not bound to
    /// the UI.
    /// </summary>
    private string? _readingSubjectKey;
    [ObservableProperty] private string _officeTextExportStatus = string.Empty;
    /// <summary>
    /// Start date for calendar export, captured at construction and written as yyyy-MM-dd, unlike
    /// the slash format of the intake fields; the span is held as the text "90".
    /// </summary>
    [ObservableProperty] private string _icsFromDateText = DateTimeOffset.Now.ToString("yyyy-MM-dd");
    [ObservableProperty] private string _icsDaysText = "90";
    [ObservableProperty] private string _icsExportStatus = string.Empty;

    // 一括出力
    [ObservableProperty] private string _premiumBatchKindsText = "開運手帳,差分レポート,月間深掘りレポート";
    [ObservableProperty] private string _premiumBatchYearText = "2026";
    [ObservableProperty] private string _premiumBatchStatus = string.Empty;
    /// <summary>
    /// Flag for an in-progress batch export, paired with the kinds text, which is comma-separated.
    /// </summary>
    [ObservableProperty] private bool _isPremiumBatchRunning;

    /// <summary>
    /// Child view models are get-only, so each is created once during construction and exposed for
    /// binding.
    /// </summary>
    public ReportStudioViewModel ReportStudio { get; }

    public LiveCockpitViewModel LiveCockpit { get; }

    public MailReadingPackViewModel MailReadingPack { get; }

    public PresentationModeViewModel Presentation { get; }

    public LibraryViewerViewModel Library { get; }

    /// <summary>
    /// Takes what the readonly fields and the kit's shell need, as App.ConfigureServices registers
    /// them; builds the child screens, fills the reference tables, then loads the rule sets,
    /// customers and appointments, opens the start-up route's screen and, in the trial, fills the
    /// intake with the sample.
    /// </summary>
    public ShellViewModel(
        FortuneKit.Licensing.GetLicenseStatusUseCase licenseStatus,
        FortuneKit.Licensing.ActivateLicenseUseCase activateLicense,
        FortuneKit.Licensing.CreateManualActivationRequestUseCase createActivationRequest,
        FortuneKit.Diagnostics.RunFirstDiagnosticsUseCase runDiagnostics,
        FortuneKit.Application.Startup.GetStartupRouteUseCase startupRoute,
        FortuneKit.Security.CreateBackupUseCase createBackup,
        FortuneKit.Security.RestoreBackupUseCase restoreBackup,
        FortuneKit.Application.Operations.IPractitionerProfileStore profileStore,
        FortuneKit.Application.Startup.IAppStateStore appState,
        FortuneKit.Application.Operations.ISaveLocationPicker saveLocationPicker,
        FortuneKit.Application.Operations.AskAiAssistantUseCase askAi,
        FortuneKit.Application.Operations.GenerateSocialPostUseCase generateSocialPost,
        GetUserRuleSetUseCase getUserRuleSet,
        SaveUserRuleSetUseCase saveUserRuleSet,
        GetRuleSetsUseCase getRuleSets,
        FortuneKit.Application.Customers.InitializeCustomerStoreUseCase initializeCustomerStore,
        FortuneKit.Application.Customers.SearchCustomersUseCase searchCustomers,
        FortuneKit.Application.Customers.CreateCustomerUseCase createCustomer,
        FortuneKit.Application.Customers.CreateReadingSessionUseCase createReadingSession,
        FortuneKit.Application.Customers.ListReadingSessionsUseCase listReadingSessions,
        FortuneKit.Application.Customers.DeleteCustomerUseCase deleteCustomer,
        NumerologyPro.Application.Readings.ExecuteReadingUseCase executeReading,
        NumerologyPro.Application.Readings.ICompatibilityReadingTextGenerator compatibilityTextGenerator,
        FortuneKit.Application.Operations.ExportPdfReportUseCase exportPdf,
        FortuneKit.Application.Operations.IReadingReportPreviewer previewer,
        FortuneKit.Presentation.Services.IConfirmationDialog confirmationDialog,
        FortuneKit.Application.Operations.PolishReadingTextUseCase polishText,
        FortuneKit.Application.Practice.InitializePracticeStoreUseCase initializePractice,
        FortuneKit.Application.Practice.CreateAppointmentUseCase createAppointment,
        FortuneKit.Application.Practice.ListAppointmentsUseCase listAppointments,
        FortuneKit.Application.Practice.GetRevenueSummaryUseCase getRevenue,
        FortuneKit.Application.Practice.GetMonthlyRevenueUseCase getMonthlyRevenue,
        INumerologyCalculationEngine engine,
        ISpellingStore spellingStore,
        ICustomerNoteStore noteStore,
        ICockpitNoteStore cockpitNoteStore,
        ITakujitsuReportPdfExporter takujitsuPdfExporter,
        ITextReportExporter textReportExporter,
        IIcsExporter icsExporter,
        IKaiunTechoPdfExporter kaiunTechoPdfExporter,
        IDiffReportPdfExporter diffReportPdfExporter,
        IMonthlyDeepReportPdfExporter monthlyDeepReportPdfExporter,
        FortuneKit.Application.Operations.IReportLayoutStore reportLayoutStore,
        IMailTemplateStore mailTemplateStore,
        IMailReadingPdfExporter mailReadingPdfExporter)
        : base(licenseStatus, activateLicense, createActivationRequest, runDiagnostics, startupRoute, createBackup, restoreBackup,
            profileStore, appState, saveLocationPicker, askAi, generateSocialPost)
    {
        _getUserRuleSet = getUserRuleSet;
        _saveUserRuleSet = saveUserRuleSet;
        _getRuleSets = getRuleSets;
        _initializeCustomerStore = initializeCustomerStore;
        _searchCustomers = searchCustomers;
        _createCustomer = createCustomer;
        _createReadingSession = createReadingSession;
        _listReadingSessions = listReadingSessions;
        _deleteCustomer = deleteCustomer;
        _executeReading = executeReading;
        _compatibilityTextGenerator = compatibilityTextGenerator;
        _exportPdf = exportPdf;
        _previewer = previewer;
        _confirmationDialog = confirmationDialog;
        _polishText = polishText;
        _initializePractice = initializePractice;
        _createAppointment = createAppointment;
        _listAppointments = listAppointments;
        _getRevenue = getRevenue;
        _getMonthlyRevenue = getMonthlyRevenue;
        _engine = engine;
        _spellingStore = spellingStore;
        _noteStore = noteStore;
        _takujitsuPdfExporter = takujitsuPdfExporter;
        _textReportExporter = textReportExporter;
        _icsExporter = icsExporter;
        _kaiunTechoPdfExporter = kaiunTechoPdfExporter;
        _diffReportPdfExporter = diffReportPdfExporter;
        _monthlyDeepReportPdfExporter = monthlyDeepReportPdfExporter;

        ReportStudio = new ReportStudioViewModel(reportLayoutStore);
        LiveCockpit = new LiveCockpitViewModel(engine, cockpitNoteStore, confirmationDialog);
        MailReadingPack = new MailReadingPackViewModel(executeReading, mailTemplateStore, mailReadingPdfExporter, profileStore);
        Presentation = new PresentationModeViewModel();
        Library = new LibraryViewerViewModel();
        MasterRows = MasterCatalog.BuildMasterRows();
        GlossaryRows = MasterCatalog.Glossary;
        LuckyRows = MasterCatalog.BuildLuckyRows();
        AngelRows = MasterCatalog.BuildAngelRows();
        SocialPostHashtagSeeds = ["数秘術", "数秘術鑑定", "占い"];
        ReadingThemeOptions = ["総合鑑定", "恋愛", "結婚", "仕事", "転職", "健康", "金運"];
        EditionNavItems = Enum.GetValues<AppScreen>()
            .Where(s => s is not (AppScreen.FirstRunDiagnostics or AppScreen.ManualActivation) && AppScreenPolicy.IsAllowed(s))
            .Select(s => new NavItem(s, ScreenTitle(s), ""))
            .ToArray();
        PropertyChanged += OnShellPropertyChanged;

        LoadUserRuleSet();
        InitializeShell();
        LoadCustomers();
        LoadPractice();
        if (IsTrial) EnforceTrialSample();
        RecomputeChart();
    }
    /// <summary>
    /// Checks AppEdition.Kind directly, while the sidebar properties and IsPremiumEdition use
    /// AppEdition.IsPremium.
    /// </summary>
    public override string ProductName => AppEdition.Kind == FortuneEditionKind.Premium
        ? "数秘術プロプレミアム鑑定ソフト"
        : "数秘術プロ鑑定ソフト";

    /// <summary>UI: サイドバーのブランド名（プレミアム版＝プレミアム表記／それ以外＝プロ表記）。</summary>
    public string SidebarBrandName => AppEdition.IsPremium ? "数秘術プロプレミアム" : "数秘術プロ鑑定";

    /// <summary>UI: サイドバーの版表記（プレミアム版＝Premium Edition／それ以外＝Professional Edition）。</summary>
    public string SidebarEditionLabel => AppEdition.IsPremium ? "Premium Edition" : "Professional Edition";

    public bool IsPremiumEdition => AppEdition.IsPremium;
    // UI: プレミアム版では紺青・生成り金の限定デザインを追加する。
    public System.Collections.Generic.IReadOnlyList<FortuneKit.Application.Operations.ReportDesignThemeInfo> PdfDesignThemeOptions =>
        AppEdition.IsPremium
            ?
            [
                .. DesignThemeOptions,
                new FortuneKit.Application.Operations.ReportDesignThemeInfo("shinkai-navy", "紺青（深海紺・プレミアム限定）"),
                new FortuneKit.Application.Operations.ReportDesignThemeInfo("kinari-gold", "生成り金（クリーム×金・プレミアム限定）")
            ]
            : DesignThemeOptions;

    /// <summary>
    /// Folder name the base class uses under Documents for this app's output.
    /// </summary>
    protected override string DocumentsFolderName => "NumerologyPro";
    protected override FortuneKit.Application.Operations.PractitionerProfile DefaultProfile => NumerologyPro.Application.Operations.NumerologyBranding.DefaultProfile;
    public override string AssistantIntroText =>
        "アプリの使い方や、数秘術の用語、表示中のコアナンバーについてお答えします。回答はこのPC内のAIが生成し、外部送信はありません。占いの最終的な判断は鑑定結果（計算）が正です。";
    public override string AssistantInputPlaceholder => "質問を入力（例：マスターナンバーって何？／PDFの保存先を変えたい）";
    /// <summary>
    /// Lets the base class run without a license; features are then restricted one by one through
    /// TrialBlocked and the IsActivated flags below.
    /// </summary>
    protected override bool AllowTrialUsage => true;
    /// <summary>
    /// AI is tied to activation, so a trial user never gets the assistant.
    /// </summary>
    protected override bool IsAiEnabledForUser => IsActivated;
    /// <summary>
    /// These four flags have no setters; OnShellPropertyChanged re-raises them whenever IsActivated
    /// or IsTrial changes. CanEditInput is always true.
    /// </summary>
    public bool IsProEdition => IsActivated;
    public bool CanEditInput => true;
    public bool CanUseAi => IsActivated;
    public bool IsTrialBannerVisible => IsTrial;
    /// <summary>
    /// Joins the fixed notice text with the trial input policy's range notice before the upgrade
    /// sentence.
    /// </summary>
    public string TrialNoticeText =>
        "体験版：命式と鑑定文の閲覧のみご利用いただけます。PDF出力・相性鑑定・顧客管理・保存・AIアシスタントは製品版の機能です。" + FortuneKit.Licensing.TrialInputPolicy.RangeNotice + "ライセンスキーの入力で、その場で製品版へ切り替わります。";

    /// <summary>
    /// Intended use is "if (TrialBlocked(name)) return;". With IsTrial false it returns false and
    /// leaves StatusMessage alone. With IsTrial true and feature "PDF出力", StatusMessage becomes
    /// "体験版ではPDF出力はご利用いただけません。…" and it returns true.
    /// </summary>
    private bool TrialBlocked(string feature)
    {
        if (!IsTrial)
        {
            return false;
        }

        StatusMessage = "体験版では" + feature + "はご利用いただけません。製品版（設定→ライセンス）でご利用ください。";
        return true;
    }

    // 体験版: ライセンスキー入力画面へ移動する
    [RelayCommand]
    private void UpgradeToPro()
    {
        // Exposed as UpgradeToProCommand by [RelayCommand]; it only changes the screen and does
        // not activate anything.
        SelectedScreen = AppScreen.ManualActivation;
    }

    /// <summary>
    /// 体験版の受付フォーム・鑑定結果を、画面表示前にサンプルデータで確定しておく。
    /// </summary>
    public void ApplyTrialStateForRender()
    {
        // Activation is cleared first so every check after it sees the trial state.
        IsActivated = false;
        LoadCustomers();
        // FirstOrDefault yields null when LoadCustomers filled nothing, so no customer is selected
        // in that case.
        SelectedCustomer = Customers.FirstOrDefault();
        // Runs after the selection so the sample values are the last ones written to the form
        // before RecomputeChart reads it.
        EnforceTrialSample();
        // 鑑定は同期的に即時確定する（サンプルデータで鑑定結果まで表示する）
        RecomputeChart();
    }

    /// <summary>
    /// Static factory that builds a new sample record with the fixed id "C-SAMPLE" on every call.
    /// </summary>
    private static CustomerListItem TrialSampleCustomer() => new(
        CustomerId: "C-SAMPLE",
        DisplayName: "佐藤 太郎",
        Kana: "さとう たろう",
        BirthDate: new DateOnly(1985, 6, 15),
        BirthTime: null,
        GenderLabel: "男",
        LastReading: "サンプル鑑定");

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The "is not (A or B)" pattern ignores every property change except IsActivated and
        // IsTrial.
        if (e.PropertyName is not (nameof(IsActivated) or nameof(IsTrial)))
        {
            return;
        }

        OnPropertyChanged(nameof(IsProEdition));
        OnPropertyChanged(nameof(CanEditInput));
        OnPropertyChanged(nameof(CanUseAi));
        OnPropertyChanged(nameof(IsTrialBannerVisible));
        // Only the switch to activated reloads data. For example, activating reloads customers,
        // selects the first, refreshes cycle alerts and sets the success message; deactivating
        // only re-raises the four flags.
        if (IsActivated)
        {
            LoadCustomers();
            SelectedCustomer = Customers.FirstOrDefault();
            RefreshCycleAlerts();
            StatusMessage = "製品版へ切り替わりました。全機能・ご自身の鑑定をご利用いただけます。";
        }
    }

    /// <summary>体験版のサンプル入力値を初期値へ戻す。</summary>
    private void EnforceTrialSample()
    {
        IntakeDisplayName = "佐藤 太郎";
        IntakeKana = "さとう たろう";
        IntakeSpelling = "SATO TARO";
        IntakeAltSpelling = "";
        // The date comes from the trial input policy's default, formatted yyyy/MM/dd so it matches
        // the intake field's pattern.
        IntakeBirthDateText = FortuneKit.Licensing.TrialInputPolicy.DefaultDate.ToString("yyyy/MM/dd");
        IntakeGenderText = "男";
        ReadingTheme = "総合鑑定";
    }

    /// <summary>
    /// Base-class navigation hooks, each mapped to a screen by setting SelectedScreen.
    /// </summary>
    protected override void NavigateToActivation() => SelectedScreen = AppScreen.ManualActivation;
    protected override void NavigateToDashboard() => SelectedScreen = AppScreen.Dashboard;
    protected override void NavigateToDiagnostics() => SelectedScreen = AppScreen.FirstRunDiagnostics;

    public System.Collections.ObjectModel.ObservableCollection<NumerologyPro.Presentation.Navigation.NavItem> NavItems { get; } = new();
    public ObservableCollection<CustomerListItem> Customers { get; } = new();
    public ObservableCollection<RuleSetViewItem> RuleSets { get; } = new();
    /// <summary>
    /// Starts as an empty array and has a private setter, so only this class can replace the
    /// edition-specific list.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<NavItem> EditionNavItems { get; set; } = Array.Empty<NavItem>();
    /// <summary>
    /// Expression-bodied, so every access builds a new four-item array: execution, core numbers,
    /// reading text and settings, each with an empty third value.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<NavItem> TrialNavItems => new NavItem[]
    {
        new(AppScreen.IntakeExecution, "鑑定実行", ""),
        new(AppScreen.ChartWorkbench, "コアナンバー", ""),
        new(AppScreen.ReadingTextEditor, "鑑定文", ""),
        new(AppScreen.Settings, "設定", "")
    };
}
