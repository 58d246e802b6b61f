/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the shell view model every product
 * builds on. It owns the licence state (trial, locked, activated), the first-run diagnostics and
 * start-up route, manual activation, backup and restore, the practitioner profile and the PDF save
 * folder, the AI assistant chat and the social post draft. A product overrides its names and
 * prompts and calls InitializeShell once its own constructor has set its fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Pdf;
using FortuneKit.Security;

namespace FortuneKit.Presentation.ViewModels;

/// <summary>チャット欄の1発言。</summary>
public sealed record ChatMessageItem(string Text, bool IsUser, bool IsWelcome = false);

public abstract partial class FortuneShellViewModelBase : ObservableObject
{
    /// <summary>
    /// Keeps the licence state, the practitioner profile, the PDF save folder, backups, the
    /// assistant chat and the social post draft behind commands and observable properties that the
    /// product's views bind to. InitializeShell reads the licence and then calls
    /// OnIsActivatedChanged itself, because the generated setter runs that hook only when the value
    /// changes, so IsTrial, IsLocked and IsNavigationEnabled would otherwise stay unset when the
    /// licence reads as not activated. Route then asks the start-up use case for a screen and calls
    /// one of the three abstract navigation methods; navigation stays disabled while the shell is
    /// locked or until the stored app state records the first run as completed. A successful
    /// Activate sets IsActivated, which re-runs the same hook before moving to the dashboard. The
    /// chat and the social post both stop early unless IsAiEnabledForUser is true, and backup and
    /// restore turn any exception into a status message.
    /// </summary>
    private readonly GetLicenseStatusUseCase _licenseStatus;
    private readonly ActivateLicenseUseCase _activateLicense;
    private readonly CreateManualActivationRequestUseCase _createActivationRequest;
    private readonly RunFirstDiagnosticsUseCase _runDiagnostics;
    private readonly GetStartupRouteUseCase _startupRoute;
    private readonly CreateBackupUseCase _createBackup;
    private readonly RestoreBackupUseCase _restoreBackup;
    private readonly IPractitionerProfileStore _profileStore;
    private readonly AskAiAssistantUseCase _askAi;
    private readonly GenerateSocialPostUseCase _generateSocialPost;

    protected FortuneShellViewModelBase(
        GetLicenseStatusUseCase licenseStatus,
        ActivateLicenseUseCase activateLicense,
        CreateManualActivationRequestUseCase createActivationRequest,
        RunFirstDiagnosticsUseCase runDiagnostics,
        GetStartupRouteUseCase startupRoute,
        CreateBackupUseCase createBackup,
        RestoreBackupUseCase restoreBackup,
        IPractitionerProfileStore profileStore,
        IAppStateStore appState,
        ISaveLocationPicker saveLocationPicker,
        AskAiAssistantUseCase askAi,
        GenerateSocialPostUseCase generateSocialPost)
    {
        _licenseStatus = licenseStatus;
        _activateLicense = activateLicense;
        _createActivationRequest = createActivationRequest;
        _runDiagnostics = runDiagnostics;
        _startupRoute = startupRoute;
        _createBackup = createBackup;
        _restoreBackup = restoreBackup;
        _profileStore = profileStore;
        AppState = appState;
        SaveLocationPicker = saveLocationPicker;
        _askAi = askAi;
        _generateSocialPost = generateSocialPost;
    }

    // ---- product overrides ----
    public abstract string ProductName { get; }
    protected abstract string DocumentsFolderName { get; }
    protected abstract PractitionerProfile DefaultProfile { get; }
    public virtual string AssistantIntroText => ProductName + "の使い方についてお答えします。";
    public virtual string AssistantInputPlaceholder => "質問を入力";
    /// <summary>false なら未認証のあいだ認証画面以外を開けない（ロック）。</summary>
    protected virtual bool AllowTrialUsage => false;
    protected virtual bool IsAiEnabledForUser => IsActivated;
    protected abstract void NavigateToActivation();
    protected abstract void NavigateToDashboard();
    protected abstract void NavigateToDiagnostics();
    protected virtual void OnActivationStateChanged() { }
    protected virtual void OnDesignThemeChanged() { }
    protected virtual string BuildAssistantSystemPrompt(string question) =>
        $"あなたは「{ProductName}」の操作案内係です。日本語で簡潔に答えてください。";
    /// <summary>投稿の素材。null なら投稿文を作れない（鑑定前など）。</summary>
    protected virtual string? BuildSocialPostTopicSummary() => null;
    protected virtual IReadOnlyList<string> SocialPostHashtagSeeds => [];
    protected virtual IReadOnlyList<string> SocialPostForbiddenTerms => [];

    protected IAppStateStore AppState { get; }
    protected ISaveLocationPicker SaveLocationPicker { get; }

    // ---- licence state ----
    [ObservableProperty] private bool _isActivated;
    [ObservableProperty] private bool _isTrial;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private bool _isNavigationEnabled;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _licenseState = string.Empty;
    [ObservableProperty] private string _licenseKeyInput = string.Empty;
    [ObservableProperty] private string _activationRequestCode = string.Empty;
    [ObservableProperty] private string _activationCodeInput = string.Empty;

    partial void OnIsActivatedChanged(bool value)
    {
        IsTrial = !value && AllowTrialUsage;
        IsLocked = !value && !AllowTrialUsage;
        IsNavigationEnabled = !IsLocked && AppState.Load().FirstRunCompleted;
        OnActivationStateChanged();
    }

    /// <summary>
    /// Reads the licence, fills the diagnostics lines and the chat's welcome, then opens the screen
    /// the start-up route names. Call once, at the end of the product's constructor.
    /// </summary>
    protected void InitializeShell()
    {
        var status = _licenseStatus.Execute();
        LicenseState = status.Detail;
        IsActivated = status.IsActivated;
        OnIsActivatedChanged(IsActivated);
        ChatMessages.Add(new ChatMessageItem(AssistantIntroText, IsUser: false, IsWelcome: true));
        var profile = CurrentProfile();
        BrandName = profile.Brand;
        PractitionerName = profile.PractitionerName;
        PractitionerContact = profile.Contact;
        PractitionerDisclaimer = profile.Disclaimer;
        PdfSaveFolder = AppState.Load().LastPdfFolder;
        Route();
    }

    private void Route()
    {
        switch (_startupRoute.Execute(AllowTrialUsage))
        {
            case StartupRoute.FirstRunDiagnostics: NavigateToDiagnostics(); break;
            case StartupRoute.ManualActivation: NavigateToActivation(); break;
            default: NavigateToDashboard(); break;
        }
        IsNavigationEnabled = !IsLocked && AppState.Load().FirstRunCompleted;
    }

    // ---- first-run diagnostics ----
    public ObservableCollection<string> DiagnosticsLines { get; } = [];

    /// <summary>このPCで推奨するAIの使い方（メモリ量から判断）。</summary>
    public string RecommendedAiMode =>
        GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >= 8L * 1024 * 1024 * 1024
            ? "軽量AI（このPC内で生成）"
            : "オフライン整文（メモリ8GB未満のためAIは推奨しません）";

    [RelayCommand]
    private void RunDiagnostics()
    {
        var report = _runDiagnostics.Execute();
        DiagnosticsLines.Clear();
        foreach (var check in report.Checks)
        {
            DiagnosticsLines.Add($"{(check.Passed ? "OK" : "NG")}　{check.Name}：{check.Detail}");
        }
        StatusMessage = report.Checks.All(c => c.Passed) ? "動作環境の確認が完了しました。" : "動作環境に問題があります。NGの項目をご確認ください。";
    }

    /// <summary>初回診断を実行し、起動経路に従って作業画面（または認証画面）へ進む。</summary>
    [RelayCommand]
    private void StartWork()
    {
        RunDiagnostics();
        Route();
    }

    // ---- manual activation ----
    [RelayCommand]
    private void CreateActivationRequest()
    {
        if (string.IsNullOrWhiteSpace(LicenseKeyInput)) { StatusMessage = "ライセンスキーを入力してください。"; return; }
        ActivationRequestCode = _createActivationRequest.Execute(LicenseKeyInput.Trim(), Environment.MachineName + "|" + Environment.UserName).RequestCode;
        StatusMessage = "認証リクエストコードを作成しました。販売元へお送りください。";
    }

    [RelayCommand]
    private void Activate()
    {
        var status = _activateLicense.Execute(ActivationCodeInput.Trim());
        LicenseState = status.Detail;
        StatusMessage = status.Detail;
        if (status.IsActivated)
        {
            IsActivated = true;
            NavigateToDashboard();
        }
    }

    // ---- practitioner profile, PDF folder, design theme ----
    [ObservableProperty] private string _brandName = string.Empty;
    [ObservableProperty] private string _practitionerName = string.Empty;
    [ObservableProperty] private string _practitionerContact = string.Empty;
    [ObservableProperty] private string _practitionerDisclaimer = string.Empty;
    [ObservableProperty] private string? _pdfSaveFolder;
    [ObservableProperty] private bool _askPdfLocationEachTime = true;
    [ObservableProperty] private string? _pdfStatusMessage;
    [ObservableProperty] private string _selectedDesignThemeId = ReportDesignThemes.Classic.Id;

    public IReadOnlyList<ReportDesignThemeInfo> DesignThemeOptions { get; } =
        [new(ReportDesignThemes.Classic.Id, ReportDesignThemes.Classic.DisplayName)];

    partial void OnSelectedDesignThemeIdChanged(string value) => OnDesignThemeChanged();

    /// <summary>保存先（未設定ならドキュメント内の製品フォルダ）。</summary>
    public string PdfSaveFolderDisplay => string.IsNullOrWhiteSpace(PdfSaveFolder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName)
        : PdfSaveFolder;

    partial void OnPdfSaveFolderChanged(string? value) => OnPropertyChanged(nameof(PdfSaveFolderDisplay));

    public PractitionerProfile CurrentProfile() => _profileStore.Load();

    [RelayCommand]
    private void SaveProfile()
    {
        var fallback = DefaultProfile;
        _profileStore.Save(new PractitionerProfile(
            string.IsNullOrWhiteSpace(BrandName) ? fallback.Brand : BrandName.Trim(),
            string.IsNullOrWhiteSpace(PractitionerDisclaimer) ? fallback.Disclaimer : PractitionerDisclaimer.Trim())
        {
            PractitionerName = PractitionerName.Trim(),
            Contact = PractitionerContact.Trim(),
        });
        StatusMessage = "鑑定者プロフィールを保存しました。";
    }

    [RelayCommand]
    private void ChoosePdfSaveFolder()
    {
        var picked = SaveLocationPicker.PickFolder("PDFの保存先を選択", PdfSaveFolderDisplay);
        if (picked is null) return;
        PdfSaveFolder = picked;
        AppState.SetLastPdfFolder(picked);
    }

    // ---- backup and restore ----
    [ObservableProperty] private string _backupStatus = string.Empty;
    [ObservableProperty] private string _restoreFilePath = string.Empty;

    [RelayCommand]
    private void CreateBackup()
    {
        var folder = SaveLocationPicker.PickFolder("バックアップの保存先を選択", PdfSaveFolderDisplay);
        if (folder is null) { BackupStatus = "バックアップを取り消しました。"; return; }
        try { BackupStatus = "バックアップを作成しました：" + _createBackup.Execute(folder); }
        catch (Exception ex) { BackupStatus = "バックアップに失敗しました：" + ex.Message; }
    }

    [RelayCommand]
    private void RestoreBackup()
    {
        if (string.IsNullOrWhiteSpace(RestoreFilePath)) { BackupStatus = "復元するバックアップファイルを指定してください。"; return; }
        try
        {
            _restoreBackup.Execute(RestoreFilePath.Trim());
            BackupStatus = "バックアップから復元しました。再起動後に反映されます。";
        }
        catch (Exception ex) { BackupStatus = "復元に失敗しました：" + ex.Message; }
    }

    // ---- AI assistant ----
    public ObservableCollection<ChatMessageItem> ChatMessages { get; } = [];
    [ObservableProperty] private string _chatInput = string.Empty;

    [RelayCommand]
    private async Task SendChat()
    {
        var question = ChatInput.Trim();
        if (question.Length == 0) return;
        ChatMessages.Add(new ChatMessageItem(question, IsUser: true));
        ChatInput = string.Empty;
        if (!IsAiEnabledForUser)
        {
            ChatMessages.Add(new ChatMessageItem("AIアシスタントは製品版の機能です。ライセンス認証後にご利用ください。", IsUser: false));
            return;
        }
        var answer = await _askAi.ExecuteAsync(BuildAssistantSystemPrompt(question), question);
        ChatMessages.Add(new ChatMessageItem(answer.Text, IsUser: false));
    }

    // ---- social post ----
    [ObservableProperty] private string? _socialPostDraftText;
    [ObservableProperty] private string _socialPostStatus = string.Empty;

    [RelayCommand]
    private async Task GenerateSocialPost()
    {
        if (!IsAiEnabledForUser) { SocialPostStatus = "SNS投稿文の作成は製品版の機能です。"; return; }
        var topic = BuildSocialPostTopicSummary();
        if (string.IsNullOrWhiteSpace(topic)) { SocialPostStatus = "先に鑑定を実行してください。"; return; }
        var draft = await _generateSocialPost.ExecuteAsync(new SocialPostRequest(topic, SocialPostHashtagSeeds, SocialPostForbiddenTerms));
        SocialPostDraftText = draft.Text;
        SocialPostStatus = $"投稿文を作成しました（{draft.Mode}・{draft.Text.Length}文字）。";
    }
}
