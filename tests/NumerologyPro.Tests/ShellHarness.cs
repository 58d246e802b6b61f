// Test helper: the service container App.ConfigureServices builds, with every JSON store and the
// database under one temporary folder and the two WPF dialogs answered by the test.
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using Microsoft.Extensions.DependencyInjection;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.Readings;
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Core.Services;
using NumerologyPro.Desktop;
using NumerologyPro.Pdf;
using NumerologyPro.Presentation.ViewModels;
using NumerologyPro.Rulesets;
using NumerologyPro.Text;

namespace NumerologyPro.Tests;

public sealed class ShellHarness : IDisposable
{
    private readonly string? _previousDataDir = Environment.GetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR");

    public string Root { get; } = Directory.CreateTempSubdirectory("np-shell-").FullName;
    public TestDialogs Dialogs { get; } = new();
    public ServiceProvider Provider { get; }
    public ShellViewModel Shell => Provider.GetRequiredService<ShellViewModel>();

    public ShellHarness(bool firstRunDone = true)
    {
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", Path.Combine(Root, "data"));
        Dialogs.Folder = Path.Combine(Root, "out");
        if (firstRunDone) new JsonAppStateStore(P("app-state.json")).Save(new AppStateData(true, null));
        var s = new ServiceCollection();
        s.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("NumerologyPro"));
        s.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        s.AddSingleton<ILicenseService, LicenseService>();
        s.AddSingleton<ILicenseManager>(sp => new LicenseManager(sp.GetRequiredService<ILicenseService>(),
            NumerologyAppPlatform.LicensePublicKeyPem, P("license-premium.token")));
        s.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore(P("user-ruleset.json")));
        s.AddSingleton<IRuleSetCatalog>(sp => new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        s.AddSingleton<INumerologyCalculationEngine, NumerologyCalculationEngine>();
        s.AddSingleton<IProfessionalReadingTextGenerator, ProfessionalReadingTextGenerator>();
        s.AddSingleton<ICompatibilityReadingTextGenerator, CompatibilityReadingTextGenerator>();
        s.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(P("report-layout.json")));
        s.AddSingleton<IReadingReportExporter, NumerologyPdfReportExporter>();
        s.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        s.AddSingleton<IUniversalCalendarPdfExporter, UniversalCalendarPdfExporter>();
        s.AddSingleton<ITakujitsuReportPdfExporter, TakujitsuReportPdfExporter>();
        s.AddSingleton<IKaiunTechoPdfExporter, KaiunTechoPdfExporter>();
        s.AddSingleton<IMonthlyDeepReportPdfExporter, MonthlyDeepReportPdfExporter>();
        s.AddSingleton<IDiffReportPdfExporter, DiffReportPdfExporter>();
        s.AddSingleton<IRuleSetComparisonPdfExporter, RuleSetComparisonPdfExporter>();
        s.AddSingleton<IFamilyMatrixPdfExporter, FamilyMatrixPdfExporter>();
        s.AddSingleton<ITextReportExporter, TextReportExporter>();
        s.AddSingleton<IIcsExporter, IcsExporter>();
        s.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(P("cockpit-notes.json")));
        s.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(P("mail-templates.json")));
        s.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        s.AddSingleton<IConfirmationDialog>(Dialogs);
        s.AddTransient<DeleteCustomerUseCase>();
        s.AddSingleton<ISpellingStore>(_ => new JsonSpellingStore(P("spellings.json")));
        s.AddSingleton<ICustomerNoteStore>(_ => new JsonCustomerNoteStore(P("customer-notes.json")));
        s.AddSingleton(_ => new LlamaServerHost(NumerologyAppPlatform.LocalAi with { ModelBasePathOverride = Root }));
        s.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(sp.GetRequiredService<LlamaServerHost>(),
            NumerologyAppPlatform.PolisherSystemPrompt, new OfflineTextPolisher(NumerologyAppPlatform.OfflinePolisherTrailer)));
        s.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(sp.GetRequiredService<LlamaServerHost>(), NumerologyAppPlatform.ChatUnavailableGuidance));
        s.AddTransient<AskAiAssistantUseCase>();
        s.AddSingleton<OfflineSocialPostComposer>();
        s.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(sp.GetRequiredService<LlamaServerHost>(), sp.GetRequiredService<OfflineSocialPostComposer>()));
        s.AddTransient<GenerateSocialPostUseCase>();
        s.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(P("practitioner-profile.json"), NumerologyBranding.DefaultProfile));
        s.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(P("app-state.json")));
        s.AddSingleton<ISaveLocationPicker>(Dialogs);
        s.AddSingleton(NumerologyAppPlatform.CreateDataOptions());
        s.AddSingleton<IApplicationBackupService>(sp => new EncryptedBackupService(sp.GetRequiredService<SqliteDataOptions>().DatabasePath, NumerologyAppPlatform.BackupFormat));
        s.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        s.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        s.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();
        foreach (var t in new[]
        {
            typeof(RunFirstDiagnosticsUseCase), typeof(CreateManualActivationRequestUseCase), typeof(GetLicenseStatusUseCase),
            typeof(ActivateLicenseUseCase), typeof(GetRuleSetsUseCase), typeof(GetUserRuleSetUseCase), typeof(SaveUserRuleSetUseCase),
            typeof(GetStartupRouteUseCase), typeof(InitializeCustomerStoreUseCase), typeof(SearchCustomersUseCase),
            typeof(CreateCustomerUseCase), typeof(UpdateCustomerUseCase), typeof(CreateReadingSessionUseCase),
            typeof(ListReadingSessionsUseCase), typeof(ExecuteReadingUseCase), typeof(ExportPdfReportUseCase), typeof(CreateBackupUseCase),
            typeof(RestoreBackupUseCase), typeof(PolishReadingTextUseCase), typeof(InitializePracticeStoreUseCase),
            typeof(CreateAppointmentUseCase), typeof(ListAppointmentsUseCase), typeof(GetRevenueSummaryUseCase), typeof(GetMonthlyRevenueUseCase),
        })
        {
            s.AddTransient(t);
        }
        s.AddSingleton<ShellViewModel>();
        Provider = s.BuildServiceProvider();
    }

    public string P(string name) => Path.Combine(Root, name);

    public void Dispose()
    {
        Provider.Dispose();
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", _previousDataDir);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public sealed class TestDialogs : IConfirmationDialog, ISaveLocationPicker
    {
        public bool Answer { get; set; } = true;
        public string? Folder { get; set; }
        public List<string> Asked { get; } = [];
        public bool Confirm(string title, string message) { Asked.Add(title); return Answer; }
        public string? PickFolder(string title, string? initialFolder) { Asked.Add(title); return Folder; }
    }
}
