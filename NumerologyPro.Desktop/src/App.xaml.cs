/*
 * Starts the desktop app and also works as a command-line tool. OnStartup builds one
 * dependency-injection container from ConfigureServices, then checks the arguments against a fixed
 * list of modes in order and runs the first one that matches; that mode writes its files and shuts
 * the process down with an exit code. Most modes drive the same singleton ShellViewModel the
 * window would use: they fill its intake fields, run its commands and read its results, while
 * other modes call use cases and PDF exporters straight from the container. Each export mode
 * creates its output folder, writes a JSON result next to its output and reports failure on
 * standard error. When no mode matches, the local AI model check runs, an optional --open-screen
 * is applied and the main window is shown; OnExit disposes the container.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Security;
using FortuneKit.Wpf;
using FortuneKit.Wpf.Services;
using FortuneKit.LocalAi;
using Microsoft.Extensions.DependencyInjection;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Pdf;
using NumerologyPro.Presentation.ViewModels;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Rulesets;
using NumerologyPro.Text;

namespace NumerologyPro.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// OnStartup builds this before it looks at any argument, so every command-line mode and the
    /// GUI resolve services from the same container. It is null until that point, which is why
    /// OnExit disposes it through a null-conditional call.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    /// <summary>
    /// The mode checks run top to bottom and the first match returns, so with both --self-test and
    /// --render-ui only the self-test runs. Switches that take a value go through TryGetArgValue
    /// and match case-insensitively in either '--key value' or '--key=value' form. Bare flags such
    /// as --license-issue, --license-batch, --trial and --week use Array Contains instead, so they
    /// must match exactly, including case.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // This runs before base.OnStartup and before the container is built, so any calendar
        // setting it makes is in place for every date parsed or formatted afterwards, including
        // the yyyy/MM/dd intake text.
        FortuneKit.Application.Startup.AppCulture.EnsureGregorianCalendar();
        base.OnStartup(e);
        FortuneKit.Wpf.FortuneSkin.Apply(this);
        // The accent colour, the light theme and the two boolean switches are applied only when
        // the skin reports itself active after Apply. Otherwise the appearance is left as the skin
        // call set it.
        if (FortuneKit.Wpf.FortuneSkin.IsActive)
        {
            global::Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(
                System.Windows.Media.Color.FromRgb(14, 110, 92),
                global::Wpf.Ui.Appearance.ApplicationTheme.Light,
                false,
                false);
        }
        // プレミアム版では無料版の簡略化テキストも格調高く整える
        NumerologyPro.Text.Library.PremiumReadingLibrary.Enabled = NumerologyPro.Presentation.Navigation.AppEdition.IsPremium;

        // The container is built before argument parsing because even the license and export modes
        // resolve their use cases and view model from it. Building it constructs no singleton yet;
        // each one is created the first time something resolves it.
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // --license-keygen takes a directory and hands it to LicenseCli. Shutdown only requests
        // the exit and does not leave OnStartup, so the return is what stops the window from being
        // created. The exit code is 0 whatever the outcome.
        var keygenDir = TryGetArgValue(e.Args, "--license-keygen");
        if (keygenDir is not null)
        {
            LicenseCli.GenerateKeys(keygenDir);
            Shutdown(0);
            return;
        }

        // --license-issue carries no value itself; its inputs come from --key, --request, --reason
        // and --out. --reason falls back to "purchase", and the other three are passed on as null
        // when they are not given.
        if (e.Args.Contains("--license-issue"))
        {
            LicenseCli.IssueToken(TryGetArgValue(e.Args, "--key"), TryGetArgValue(e.Args, "--request"),
                TryGetArgValue(e.Args, "--reason") ?? "purchase", TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        if (e.Args.Contains("--license-batch"))
        {
            // A non-numeric or absent --count gives 100 tokens. A parsed value is passed on
            // unchanged, so --count 0 or a negative number reaches GenerateBatch as is. --prefix
            // defaults to "NUM".
            var batchCount = int.TryParse(TryGetArgValue(e.Args, "--count"), out var parsedCount) ? parsedCount : 100;
            LicenseCli.GenerateBatch(TryGetArgValue(e.Args, "--key"), batchCount,
                TryGetArgValue(e.Args, "--out"), TryGetArgValue(e.Args, "--prefix") ?? "NUM");
            Shutdown(0);
            return;
        }

        // The machine identifier is the machine name and the user name joined by a pipe, for
        // example 'PC01|user'. It goes to the use case together with the fixed product code, and
        // the returned RequestCode becomes the whole content of the file at the given path.
        if (TryGetArgValue(e.Args, "--license-request") is { } licenseReqPath)
        {
            var machine = Environment.MachineName + "|" + Environment.UserName;
            var request = _serviceProvider.GetRequiredService<CreateManualActivationRequestUseCase>()
                .Execute("PRO-LICENSE", machine);
            // The file is overwritten if it already exists, and it holds only the request code,
            // with no trailing newline.
            File.WriteAllText(licenseReqPath, request.RequestCode);
            Shutdown(0);
            return;
        }

        if (TryGetArgValue(e.Args, "--license-activate") is { } licenseCode)
        {
            // The code is trimmed first, so pasted text with surrounding spaces or a trailing
            // newline still reaches the use case cleanly. The result line always goes to the
            // console and, with --out, to a file with a newline. The exit code is 0 only when
            // activation succeeded, so scripts can branch on it.
            var status = _serviceProvider.GetRequiredService<ActivateLicenseUseCase>().Execute(licenseCode.Trim());
            var text = status.IsActivated ? $"ACTIVATED: {status.Detail}" : $"FAILED: {status.Detail}";
            Console.WriteLine(text);
            if (TryGetArgValue(e.Args, "--out") is { } licenseOut)
            {
                File.WriteAllText(licenseOut, text + Environment.NewLine);
            }
            Shutdown(status.IsActivated ? 0 : 1);
            return;
        }

        // The diagnostic modes from here through --social-test each write a JSON report to the
        // given path and then exit with 0 unconditionally; whether they passed can only be read
        // from the report itself.
        if (TryGetArgValue(e.Args, "--self-test") is { } selfTestPath)
        {
            RunSelfTest(_serviceProvider, selfTestPath);
            Shutdown(0);
            return;
        }

        if (TryGetArgValue(e.Args, "--verify-compat") is { } verifyCompatPath)
        {
            RunVerifyCompat(_serviceProvider, verifyCompatPath);
            Shutdown(0);
            return;
        }

        if (TryGetArgValue(e.Args, "--ai-test") is { } aiTestPath)
        {
            RunAiTest(_serviceProvider, aiTestPath);
            Shutdown(0);
            return;
        }

        if (TryGetArgValue(e.Args, "--chat-test") is { } chatTestPath)
        {
            // --q supplies the question to send; without it a fixed Japanese sample question is
            // used.
            var question = TryGetArgValue(e.Args, "--q") ?? "マスターナンバーって何ですか？";
            RunChatTest(_serviceProvider, chatTestPath, question);
            Shutdown(0);
            return;
        }

        if (TryGetArgValue(e.Args, "--social-test") is { } socialTestPath)
        {
            RunSocialPostTest(_serviceProvider, socialTestPath);
            Shutdown(0);
            return;
        }

        // --screen picks the view to render and defaults to 'chart'. --birth, --name and --ruleset
        // seed the intake before rendering, and --trial is a bare flag forwarded as the trial
        // switch. The image size is read inside RenderUi from --render-width and --render-height.
        if (TryGetArgValue(e.Args, "--render-ui") is { } renderUiPath)
        {
            var screen = TryGetArgValue(e.Args, "--screen") ?? "chart";
            var birth = TryGetArgValue(e.Args, "--birth");
            var name = TryGetArgValue(e.Args, "--name");
            var ruleSetId = TryGetArgValue(e.Args, "--ruleset");
            RenderUi(_serviceProvider, renderUiPath, screen, birth, name, ruleSetId, e.Args.Contains("--trial"));
            Shutdown(0);
            return;
        }

        // --pdf-kind chooses the report variant, and the --trial flag is forwarded into the export
        // request. Unlike the modes below, this mode exits with 0 even when the exporter reports
        // failure.
        if (TryGetArgValue(e.Args, "--export-sample-pdf") is { } sampleDir)
        {
            var kindText = TryGetArgValue(e.Args, "--pdf-kind");
            ExportSamplePdf(_serviceProvider, sampleDir, kindText, e.Args.Contains("--trial"));
            Shutdown(0);
            return;
        }

        // From here on, each export helper returns a success flag that becomes the exit code: 0
        // when the exporter produced an output path, 1 otherwise. --year is optional and falls
        // back to the current year inside the helper.
        if (TryGetArgValue(e.Args, "--export-calendar-pdf") is { } calendarDir)
        {
            var yearArg = TryGetArgValue(e.Args, "--year");
            var ok = ExportUniversalCalendarPdf(_serviceProvider, calendarDir, yearArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        if (TryGetArgValue(e.Args, "--export-takujitsu-pdf") is { } takujitsuDir)
        {
            // The purpose text defaults to a fixed Japanese label. --from and --days are parsed in
            // the helper, where they default to today and 90 days.
            var purposeArg = TryGetArgValue(e.Args, "--purpose") ?? "結婚・入籍";
            var fromArg = TryGetArgValue(e.Args, "--from");
            var daysArg = TryGetArgValue(e.Args, "--days");
            var ok = ExportTakujitsuReportPdf(_serviceProvider, takujitsuDir, purposeArg, fromArg, daysArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        if (TryGetArgValue(e.Args, "--export-techo-pdf") is { } techoDir)
        {
            var yearArg = TryGetArgValue(e.Args, "--year");
            var ok = ExportKaiunTechoPdf(_serviceProvider, techoDir, yearArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --birth and --name override the sample person that the helper types into the intake.
        // --year and --month select the month, and an invalid month falls back to the current one.
        if (TryGetArgValue(e.Args, "--export-monthly-pdf") is { } monthlyDeepDir)
        {
            var yearArg = TryGetArgValue(e.Args, "--year");
            var monthArg = TryGetArgValue(e.Args, "--month");
            var birthArg = TryGetArgValue(e.Args, "--birth");
            var nameArg = TryGetArgValue(e.Args, "--name");
            var ok = ExportMonthlyDeepReportPdf(_serviceProvider, monthlyDeepDir, yearArg, monthArg, birthArg, nameArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --from is the earlier reference date. Without it the helper builds the report with no
        // events since a previous date, only the forward timeline and the current snapshot.
        if (TryGetArgValue(e.Args, "--export-diff-pdf") is { } diffDir)
        {
            var fromArg = TryGetArgValue(e.Args, "--from");
            var ok = ExportDiffReportPdf(_serviceProvider, diffDir, fromArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        if (TryGetArgValue(e.Args, "--export-ruleset-pdf") is { } rulesetPdfDir)
        {
            var birthArg = TryGetArgValue(e.Args, "--birth");
            var nameArg = TryGetArgValue(e.Args, "--name");
            var ok = ExportRuleSetComparisonPdf(_serviceProvider, rulesetPdfDir, birthArg, nameArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // The helper clamps --family-count to 3–6. It needs at least three customers with a birth
        // date on file; otherwise the mode exits with 1.
        if (TryGetArgValue(e.Args, "--export-family-pdf") is { } familyPdfDir)
        {
            var countArg = TryGetArgValue(e.Args, "--family-count");
            var ok = ExportFamilyMatrixPdf(_serviceProvider, familyPdfDir, countArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --chars sets the draft length target, clamped to 200–6000 with a default of 1600.
        // --theme is resolved loosely to a reading category.
        if (TryGetArgValue(e.Args, "--export-mail-draft") is { } mailDraftDir)
        {
            var charsArg = TryGetArgValue(e.Args, "--chars");
            var themeArg = TryGetArgValue(e.Args, "--theme");
            var ok = ExportMailDraft(_serviceProvider, mailDraftDir, charsArg, themeArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        if (TryGetArgValue(e.Args, "--export-lecturer-kit") is { } lecturerKitDir)
        {
            var levelArg = TryGetArgValue(e.Args, "--level");
            var birthArg = TryGetArgValue(e.Args, "--birth");
            var nameArg = TryGetArgValue(e.Args, "--name");
            var ok = ExportLecturerKitPdf(_serviceProvider, lecturerKitDir, levelArg, birthArg, nameArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --months sets the look-ahead window for follow-up events, clamped to 1–3 with a default
        // of 3.
        if (TryGetArgValue(e.Args, "--export-followup") is { } followUpDir)
        {
            var monthsArg = TryGetArgValue(e.Args, "--months");
            var ok = ExportFollowUpPdf(_serviceProvider, followUpDir, monthsArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        if (TryGetArgValue(e.Args, "--export-prepsheet") is { } prepSheetDir)
        {
            var dateArg = TryGetArgValue(e.Args, "--date");
            var ok = ExportPrepSheetPdf(_serviceProvider, prepSheetDir, dateArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --week is a bare flag that switches from one card for --date to the exporter's week
        // export. --template, --size and --color accept the names listed in ExportSnsImages and
        // fall back to defaults for anything else.
        if (TryGetArgValue(e.Args, "--export-sns") is { } snsDir)
        {
            var dateArg = TryGetArgValue(e.Args, "--date");
            var templateArg = TryGetArgValue(e.Args, "--template");
            var sizeArg = TryGetArgValue(e.Args, "--size");
            var colorArg = TryGetArgValue(e.Args, "--color");
            var exportWeekArg = e.Args.Contains("--week");
            var ok = ExportSnsImages(_serviceProvider, snsDir, dateArg, templateArg, sizeArg, colorArg, exportWeekArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        if (TryGetArgValue(e.Args, "--export-text") is { } textReportDir)
        {
            var formatArg = TryGetArgValue(e.Args, "--format");
            var ok = ExportTextReport(_serviceProvider, textReportDir, formatArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        if (TryGetArgValue(e.Args, "--export-ics") is { } icsDir)
        {
            var fromArg = TryGetArgValue(e.Args, "--from");
            var daysArg = TryGetArgValue(e.Args, "--days");
            var ok = ExportIcsCalendar(_serviceProvider, icsDir, fromArg, daysArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // --kinds, --year and --ids select what to generate and for which customers. Outside the
        // premium edition the helper writes a refusal summary and the mode exits with 1.
        if (TryGetArgValue(e.Args, "--export-batch") is { } batchDir)
        {
            var kindsArg = TryGetArgValue(e.Args, "--kinds");
            var yearArg = TryGetArgValue(e.Args, "--year");
            var idsArg = TryGetArgValue(e.Args, "--ids");
            var ok = ExportPremiumBatch(_serviceProvider, batchDir, kindsArg, yearArg, idsArg);
            Shutdown(ok ? 0 : 1);
            return;
        }

        // 起動直後に軽量AIモデルの初回取得を促す
        FortuneKit.Wpf.ModelDownloadDialog.EnsureModel(NumerologyAppPlatform.LocalAi);

        // --open-screen 引数で起動直後の画面を切り替え可能（テスト・デモ用）
        var shell = _serviceProvider.GetRequiredService<ShellViewModel>();
        // ApplyScreen also sets IsActivated to true for every screen name except the activation
        // screens. It runs before MainWindow is resolved and shown, so the window opens with the
        // chosen screen already selected.
        if (TryGetArgValue(e.Args, "--open-screen") is { } openScreen)
        {
            ApplyScreen(shell, openScreen);
        }

        // MainWindow is registered as a singleton, so this is the same instance that RenderUi and
        // RunVerifyCompat resolve. The update check starts only after Show, with this window
        // passed to it.
        var main = _serviceProvider.GetRequiredService<MainWindow>();
        main.Show();
        FortuneKit.Wpf.UpdatePrompt.StartBackgroundCheck(main, "numerology-pro", true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider disposes the disposable services it created itself, including
        // those built by factory lambdas. The SqliteDataOptions object, which was registered as a
        // ready-made instance, is not disposed by the container.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Singletons hold the stores, exporters, AI host and view model, so state such as
    /// ShellViewModel's intake and last chart lasts for everything one process does. Use cases are
    /// transient, and each resolution builds a new instance over the shared singletons.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("NumerologyPro"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        // The key text is passed verbatim, including its PEM header, footer and embedded \n line
        // breaks. The token file location comes from NumerologyAppPlatform.
        services.AddSingleton<ILicenseManager>(sp =>
            new LicenseManager(
                sp.GetRequiredService<ILicenseService>(),
                "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJWd+50qFHlvAbROVkB4qI2w9rORc\nixdnb4+p9csq/cIDrD22VHT0SbT1ExeoGHss6CsCFkmI1Nnjf26iMaq3xQ==\n-----END PUBLIC KEY-----\n",
                NumerologyAppPlatform.LicenseTokenPath));

        services.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore());
        // The catalog is constructed over the same IUserRuleSetStore singleton that any other
        // resolver of that interface receives, so they share one store instance.
        services.AddSingleton<IRuleSetCatalog>(sp => new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        services.AddSingleton<INumerologyCalculationEngine, NumerologyCalculationEngine>();
        services.AddSingleton<IProfessionalReadingTextGenerator, ProfessionalReadingTextGenerator>();
        services.AddSingleton<ICompatibilityReadingTextGenerator, CompatibilityReadingTextGenerator>();
        services.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(NumerologyAppPlatform.ReportLayoutPath));
        services.AddSingleton<IReadingReportExporter, NumerologyPdfReportExporter>();
        // The previewer is the exporter singleton cast to IReadingReportPreviewer, so both
        // interfaces share one instance. If the registered exporter type did not implement the
        // previewer interface, resolving the previewer would throw InvalidCastException.
        services.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        services.AddSingleton<IUniversalCalendarPdfExporter, UniversalCalendarPdfExporter>();
        services.AddSingleton<ITakujitsuReportPdfExporter, TakujitsuReportPdfExporter>();
        services.AddSingleton<IKaiunTechoPdfExporter, KaiunTechoPdfExporter>();
        services.AddSingleton<IMonthlyDeepReportPdfExporter, MonthlyDeepReportPdfExporter>();
        services.AddSingleton<IDiffReportPdfExporter, DiffReportPdfExporter>();
        services.AddSingleton<IRuleSetComparisonPdfExporter, RuleSetComparisonPdfExporter>();
        services.AddSingleton<IFamilyMatrixPdfExporter, FamilyMatrixPdfExporter>();
        services.AddSingleton<ILecturerKitPdfExporter, LecturerKitPdfExporter>();
        services.AddSingleton<IFollowUpCenterPdfExporter, FollowUpCenterPdfExporter>();
        services.AddSingleton<IPrepSheetPdfExporter, PrepSheetPdfExporter>();
        services.AddSingleton<ITextReportExporter, TextReportExporter>();
        services.AddSingleton<IIcsExporter, IcsExporter>();
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(NumerologyAppPlatform.CockpitNoteStorePath));
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(NumerologyAppPlatform.MailTemplateStorePath));
        services.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        // The SNS card exporter is the desktop project's own renderer, registered against the
        // application-layer interface used by ExportSnsImages.
        services.AddSingleton<ISnsCardImageExporter, NumerologyPro.Desktop.Rendering.SnsCardImageExporter>();
        services.AddSingleton<FortuneKit.Presentation.Services.IConfirmationDialog, FortuneKit.Wpf.Services.WpfConfirmationDialog>();
        services.AddTransient<FortuneKit.Application.Customers.DeleteCustomerUseCase>();
        services.AddSingleton<ISpellingStore>(_ => new JsonSpellingStore(NumerologyAppPlatform.SpellingStorePath));
        services.AddSingleton<ICustomerNoteStore>(_ => new JsonCustomerNoteStore(NumerologyAppPlatform.CustomerNoteStorePath));
        // One LlamaServerHost is shared by the text polisher, the chat service and the social post
        // generator. The AI test modes read ModelPath and IsAvailable from this same instance.
        // Each consumer is also given its own offline counterpart or guidance text when it is
        // constructed.
        services.AddSingleton(_ => new FortuneKit.LocalAi.LlamaServerHost(NumerologyAppPlatform.LocalAi));
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(
            sp.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>(),
            NumerologyAppPlatform.PolisherSystemPrompt,
            new OfflineTextPolisher(NumerologyAppPlatform.OfflinePolisherTrailer)));
        services.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(
            sp.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>(),
            NumerologyAppPlatform.ChatUnavailableGuidance));
        services.AddTransient<AskAiAssistantUseCase>();
        // The offline composer is registered separately so the generator factory below can resolve
        // it and pass it to the AI-backed generator.
        services.AddSingleton<OfflineSocialPostComposer>();
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(
            sp.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>(),
            sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        // The profile store is given the default branding profile at construction. Every export
        // helper in this class calls Load on it and passes the result into its request.
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(
            NumerologyAppPlatform.PractitionerProfilePath,
            NumerologyBranding.DefaultProfile));
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(NumerologyAppPlatform.AppStatePath));
        services.AddSingleton<ISaveLocationPicker, FortuneKit.Wpf.Services.WpfSaveLocationPicker>();
        // CreateDataOptions runs now, during registration, and the object it returns becomes the
        // SqliteDataOptions singleton. The backup service reads that object's DatabasePath when
        // the backup service is first resolved.
        services.AddSingleton(NumerologyAppPlatform.CreateDataOptions());
        services.AddSingleton<IApplicationBackupService>(provider =>
        {
            var path = provider.GetRequiredService<SqliteDataOptions>().DatabasePath;
            return new EncryptedBackupService(path, NumerologyAppPlatform.BackupFormat);
        });
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();

        // Each GetRequiredService call for these use cases builds a new instance over the
        // singleton repositories and stores, so no use case carries state from one call to the
        // next.
        services.AddTransient<RunFirstDiagnosticsUseCase>();
        services.AddTransient<CreateManualActivationRequestUseCase>();
        services.AddTransient<GetLicenseStatusUseCase>();
        services.AddTransient<ActivateLicenseUseCase>();
        services.AddTransient<GetRuleSetsUseCase>();
        services.AddTransient<GetUserRuleSetUseCase>();
        services.AddTransient<SaveUserRuleSetUseCase>();
        services.AddTransient<GetStartupRouteUseCase>();
        services.AddTransient<InitializeCustomerStoreUseCase>();
        services.AddTransient<SearchCustomersUseCase>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<UpdateCustomerUseCase>();
        services.AddTransient<CreateReadingSessionUseCase>();
        services.AddTransient<ListReadingSessionsUseCase>();
        services.AddTransient<ExecuteReadingUseCase>();
        services.AddTransient<ExportPdfReportUseCase>();
        services.AddTransient<CreateBackupUseCase>();
        services.AddTransient<RestoreBackupUseCase>();
        services.AddTransient<PolishReadingTextUseCase>();
        services.AddTransient<InitializePracticeStoreUseCase>();
        services.AddTransient<CreateAppointmentUseCase>();
        services.AddTransient<ListAppointmentsUseCase>();
        services.AddTransient<GetRevenueSummaryUseCase>();
        services.AddTransient<GetMonthlyRevenueUseCase>();

        // The command-line modes depend on these two being singletons: they prepare state on the
        // view model and then read it back, or render the window, from the same instances.
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Returns the value for a switch given either as two arguments ('--out', 'a.pdf') or as one
    /// ('--out=a.pdf'). Matching is case-insensitive and the first occurrence wins. Only the '='
    /// form strips surrounding double quotes. The next argument is returned even if it looks like a
    /// switch, so '--out --trial' gives '--trial'. A switch that is the last argument yields null
    /// unless an '=' form of it appears earlier.
    /// </summary>
    private static string? TryGetArgValue(string[] args, string key)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // The i + 1 bound keeps args[i + 1] inside the array; without it a switch given as the
            // final argument would throw IndexOutOfRangeException.
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            if (args[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                // Adding 1 to key.Length skips the switch name and the '='. For '--year=2025' with
                // key '--year', the substring starts at index 7 and yields '2025'. A prefix such
                // as '--outdir=x' does not match the key '--out' because the '=' is part of the
                // comparison.
                return args[i].Substring(key.Length + 1).Trim('"');
            }
        }

        return null;
    }

    /// <summary>
    /// Screen names that live inside a tab of another screen are first mapped to that parent
    /// screen, and the tab index is then requested on MainWindow. Names that have sample actions
    /// run the matching commands first, so the rendered view has content. Names that match no group
    /// pass straight to ApplyScreen, which shows the chart workbench for anything it does not know.
    /// </summary>
    private static void RenderUi(
        IServiceProvider provider,
        string path,
        string screen,
        string? birth,
        string? name,
        string? ruleSetId,
        bool trial = false)
    {
        // Intake values are applied before any command runs, so the group, tools, naming and
        // talk-script commands below work on the chosen person and rule set. Blank arguments leave
        // the view model's existing values untouched.
        var shell = provider.GetRequiredService<ShellViewModel>();
        if (!string.IsNullOrWhiteSpace(birth))
        {
            shell.IntakeBirthDateText = birth.Trim();
        }
        if (!string.IsNullOrWhiteSpace(name))
        {
            shell.IntakeDisplayName = name.Trim();
        }
        if (!string.IsNullOrWhiteSpace(ruleSetId))
        {
            shell.SelectedRuleSetId = ruleSetId.Trim();
        }

        // Each flag below accepts one or more aliases, all compared case-insensitively. A screen
        // name can match at most one of these groups, and the flags drive both the parent screen
        // and the tab indexes later on.
        var practiceTabScreens = screen.Equals("takujitsu", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("lucky-days", StringComparison.OrdinalIgnoreCase);
        var compatTabScreen = screen.Equals("group", StringComparison.OrdinalIgnoreCase);
        var toolsTabScreen = screen.Equals("tools", StringComparison.OrdinalIgnoreCase);
        var chartTabScreen = screen.Equals("advanced", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("detailed-chart", StringComparison.OrdinalIgnoreCase);
        var wheelChartScreen = screen.Equals("number-wheel", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("wheel", StringComparison.OrdinalIgnoreCase);
        var presentationYearScreen = screen.Equals("presentation-year", StringComparison.OrdinalIgnoreCase);
        var presentationCycleScreen = screen.Equals("presentation-cycle", StringComparison.OrdinalIgnoreCase);
        var presentationUniversalScreen = screen.Equals("presentation-universal", StringComparison.OrdinalIgnoreCase);
        var presentationScriptScreen = screen.Equals("presentation-script", StringComparison.OrdinalIgnoreCase);

        // Take(3) selects the first three members; with fewer members it selects all of them, and
        // the group computation still runs.
        if (compatTabScreen)
        {
            // UI プレビュー用：先頭3メンバーを選択して自動計算
            foreach (var member in shell.GroupMembers.Take(3))
            {
                member.IsSelected = true;
            }
            shell.ComputeGroupCompatibilityCommand.Execute(null);
        }

        if (toolsTabScreen)
        {
            shell.LookupNumberDaysCommand.Execute(null);
            shell.GenerateMailDraftCommand.Execute(null);
        }

        // The naming screen evaluates the current name first and then simulates a rename with a
        // fixed romanized input, so both result areas have content.
        if (screen.Equals("naming", StringComparison.OrdinalIgnoreCase))
        {
            shell.EvaluateNamingCommand.Execute(null);
            shell.RenameInput = "HIKARU";
            shell.SimulateRenameCommand.Execute(null);
        }

        if (practiceTabScreens)
        {
            shell.SuggestEventDatesCommand.Execute(null);
        }

        if (screen.Equals("talk-script", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("talkscript", StringComparison.OrdinalIgnoreCase))
        {
            shell.GenerateTalkScriptCommand.Execute(null);
        }

        // Maps sub-views to the screen that hosts them. Takujitsu, lucky-days and tools go to
        // 'practice'; group goes to 'compatibility'; the advanced and wheel views go to 'chart';
        // the four presentation variants go to 'presentation'. Anything else, such as 'naming' or
        // 'pdf', is passed to ApplyScreen unchanged.
        var shellScreen = practiceTabScreens ? "practice"
            : compatTabScreen ? "compatibility"
            : toolsTabScreen ? "practice"
            : (chartTabScreen || wheelChartScreen) ? "chart"
            : (presentationYearScreen || presentationCycleScreen || presentationUniversalScreen || presentationScriptScreen) ? "presentation"
            : screen;
        ApplyScreen(shell, shellScreen);

        // These commands run after ApplyScreen, so the presentation screen is already selected
        // when the theme or the script tab is chosen.
        if (presentationYearScreen)
        {
            shell.Presentation.SelectThemeCommand.Execute(PresentationTheme.ThisYearFortune);
        }
        if (presentationCycleScreen)
        {
            shell.Presentation.SelectThemeCommand.Execute(PresentationTheme.CycleFlow);
        }
        if (presentationUniversalScreen)
        {
            shell.Presentation.SelectThemeCommand.Execute(PresentationTheme.UniversalNow);
        }
        if (presentationScriptScreen)
        {
            shell.Presentation.ShowScriptTabCommand.Execute(null);
        }

        // This comes after ApplyScreen, which sets IsActivated to true for non-activation screens,
        // so that step cannot overwrite what ApplyTrialStateForRender changes.
        if (trial)
        {
            shell.ApplyTrialStateForRender();
        }

        var mainWindow = provider.GetRequiredService<MainWindow>();
        // All three tab requests are made for every screen. Practice gets 1 for
        // takujitsu/lucky-days and 2 for tools, compatibility gets 1 for group, and chart gets 2
        // for advanced and 3 for the wheel; every other case requests 0.
        mainWindow.RequestPracticeTab(practiceTabScreens ? 1 : toolsTabScreen ? 2 : 0);
        mainWindow.RequestCompatibilityTab(compatTabScreen ? 1 : 0);
        mainWindow.RequestChartTab(chartTabScreen ? 2 : wheelChartScreen ? 3 : 0);
        // The size switches are read from Environment.GetCommandLineArgs, whose first entry is the
        // executable path, rather than from the startup args. TryGetArgValue works on either
        // array, and a missing or unparsable value gives a 1600 × 920 image.
        var renderHeight = double.TryParse(TryGetArgValue(Environment.GetCommandLineArgs(), "--render-height"), out var h) ? h : 920d;
        var renderWidth = double.TryParse(TryGetArgValue(Environment.GetCommandLineArgs(), "--render-width"), out var w) ? w : 1600d;
        mainWindow.RenderToPng(path, renderWidth, renderHeight);
    }

    /// <summary>
    /// Types a fixed sample person into the shell's intake and runs ExecuteReadingCommand. The view
    /// model's chart, monthly cycles and year series then feed the report, while the compatibility
    /// variant computes a second sample chart through ExecuteReadingUseCase. The exporter result is
    /// saved as JSON next to the PDF.
    /// </summary>
    private static void ExportSamplePdf(IServiceProvider provider, string outputDirectory, string? kindText, bool isTrial = false)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        // English and Japanese names are accepted for each kind. Null, empty or unrecognised text
        // gives Natal: for example, 'Annual' lowercases to 'annual' and gives Annual, while
        // 'yearly' gives Natal.
        var kind = (kindText ?? "").Trim().ToLowerInvariant() switch
        {
            "summary" or "digest" or "要約" or "要約版" => ReportExportKind.Summary,
            "annual" or "年運" => ReportExportKind.Annual,
            "相性" or "compatibility" => ReportExportKind.Compatibility,
            "一生" or "lifetime" or "lifelong" or "一生鑑定書" => ReportExportKind.Lifetime,
            _ => ReportExportKind.Natal
        };

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeKana = "さんぷる たろう";
        shell.IntakeSpelling = "SAMPLE TARO";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeGenderText = "男";
        shell.ExecuteReadingCommand.Execute(null);

        // Polls PreviewText every 100 ms for at most 100 rounds, about ten seconds, and stops as
        // soon as text appears. If no text ever appears, execution continues anyway and depends on
        // LastChart below, which throws when there is no chart.
        for (var i = 0; i < 100 && string.IsNullOrEmpty(shell.PreviewText); i++)
        {
            Thread.Sleep(100);
        }

        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for sample PDF.");
        var exporter = provider.GetRequiredService<IReadingReportExporter>();
        var engine = provider.GetRequiredService<INumerologyCalculationEngine>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        ReportExportResultDto result;
        // The compatibility branch pairs the sample chart with a second fixed sample profile,
        // analyses the pair and builds its own text and lines. It passes null where the other
        // branch passes the chart SVG, and it leaves out the day calendar arguments.
        if (kind == ReportExportKind.Compatibility)
        {
            var execute = provider.GetRequiredService<ExecuteReadingUseCase>();
            var sampleB = new BirthProfile("サンプル 花子", "さんぷる はなこ", "SAMPLE HANAKO", null, new DateOnly(1988, 9, 23), FortuneKit.Domain.Gender.Female);
            var chartB = execute.Execute(sampleB, shell.SelectedRuleSetId, "相性鑑定").Chart;
            var compat = CompatibilityAnalyzer.Analyze(chart, chartB);
            var reading = provider.GetRequiredService<ICompatibilityReadingTextGenerator>().Generate(chart, chartB, compat);
            var lines = ShellViewModel.BuildCompatibilityReportLines(chart, chartB, compat);
            var compatibilityRequest = new ReportExportRequest(
                "サンプル 太郎様＆サンプル 花子様",
                "相性鑑定", shell.SelectedRuleSetName, reading, lines, dir, kind, profile,
                null, isTrial);
            result = exporter.ExportAsync(compatibilityRequest).GetAwaiter().GetResult();
        }
        else
        {
            // DateTime.Now is captured once, so the calendar SVG and its caption always name the
            // same year and month, even if the clock passes a month boundary during the export.
            var now = DateTime.Now;
            var dayCalendarSvg = ChartSvgBuilder.DayCalendarSvg(LuckyDayCalculator.ForMonth(engine, chart, now.Year, now.Month), now.Year, now.Month);
            var readingText = provider.GetRequiredService<IProfessionalReadingTextGenerator>().Generate(chart, "総合");
            var reportLines = ShellViewModel.BuildReportLines(chart, shell.MonthlyCycles, shell.YearSeries);
            // In the premium edition the calculation-guide lines are appended to every
            // non-compatibility kind. Lifetime then adds its lifetime and deep-dive lines on top,
            // so a premium lifetime report carries the base, guide and lifetime lines in that
            // order.
            if (NumerologyPro.Presentation.Navigation.AppEdition.IsPremium)
            {
                reportLines = reportLines.Concat(ShellViewModel.BuildCalculationGuideReportLines(chart)).ToList();
            }
            if (kind == ReportExportKind.Lifetime)
            {
                reportLines = reportLines.Concat(ShellViewModel.BuildLifetimeReportLines(chart, engine)).ToList();
                reportLines = reportLines.Concat(ShellViewModel.BuildLifetimePremiumDeepDiveLines(chart)).ToList();
            }
            // The chart SVG is included only when the shell has a presenter; otherwise the request
            // carries null in that position.
            var request = new ReportExportRequest(
                "サンプル 太郎",
                "総合鑑定",
                shell.SelectedRuleSetName,
                readingText.DeliveryText,
                reportLines,
                dir,
                kind,
                profile,
                shell.Presenter is null ? null : ChartSvgBuilder.BuildForReport(shell.Presenter, engine),
                isTrial,
                dayCalendarSvg,
                $"{now.Year}年{now.Month}月の日運カレンダー（パーソナルデー）");
            result = exporter.ExportAsync(request).GetAwaiter().GetResult();
        }

        // Only three kinds get a file name of their own. Natal and Annual both write
        // sample-standard-pdf-result.json, so exporting both into the same folder leaves only the
        // result of the later run.
        var jsonName = kind switch
        {
            ReportExportKind.Summary => "sample-summary-pdf-result.json",
            ReportExportKind.Compatibility => "sample-compatibility-pdf-result.json",
            ReportExportKind.Lifetime => "sample-lifetime-pdf-result.json",
            _ => "sample-standard-pdf-result.json"
        };
        // Passing Encoding.UTF8 makes the file start with a byte-order mark, as the other export
        // result files in this class do.
        File.WriteAllText(
            Path.Combine(dir, jsonName),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Exports SNS card images for one date or, with exportWeek, the exporter's week set. The chart
    /// is that of the person the shell already holds, computed on demand, and the JSON result
    /// records the mode and every file produced.
    /// </summary>
    private static bool ExportSnsImages(IServiceProvider provider, string outputDirectory, string? dateText, string? templateText, string? sizeText, string? colorText, bool exportWeek)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        // 引数未指定の既定日は「今日」
        var date = !string.IsNullOrWhiteSpace(dateText) && System.DateOnly.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : System.DateOnly.FromDateTime(DateTime.Now);

        // Templates '2' and '3' select the two alternative layouts; '1', null or any other text
        // gives DayNumberCard.
        var template = (templateText ?? "1").Trim() switch
        {
            "2" => NumerologyPro.Application.Operations.SnsCardTemplateKind.DayCard,
            "3" => NumerologyPro.Application.Operations.SnsCardTemplateKind.FortuneDial,
            _ => NumerologyPro.Application.Operations.SnsCardTemplateKind.DayNumberCard,
        };
        // Size and colour accept romanized and Japanese names after lower-casing. Unknown values
        // fall back to Square and White.
        var size = (sizeText ?? "square").Trim().ToLowerInvariant() switch
        {
            "portrait" or "tate" or "縦長" => NumerologyPro.Application.Operations.SnsCardSizeKind.Portrait,
            _ => NumerologyPro.Application.Operations.SnsCardSizeKind.Square,
        };
        var color = (colorText ?? "white").Trim().ToLowerInvariant() switch
        {
            "navy" or "紺" or "紺地" => NumerologyPro.Application.Operations.SnsCardColorThemeKind.Navy,
            "kinari" or "生成り" => NumerologyPro.Application.Operations.SnsCardColorThemeKind.Kinari,
            _ => NumerologyPro.Application.Operations.SnsCardColorThemeKind.White,
        };

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<NumerologyPro.Application.Operations.ISnsCardImageExporter>();
        var request = new NumerologyPro.Application.Operations.SnsCardExportRequest(template, chart, date, size, color, profile, dir);

        bool ok;
        // In week mode, success means at least one result came back and the first one has an
        // output path. Later failures in the week do not change the return value, but they are
        // listed in the Files array of the JSON. Only the first result's message is printed, and
        // only when that result failed.
        if (exportWeek)
        {
            var results = exporter.ExportWeek(request);
            ok = results.Count > 0 && !string.IsNullOrEmpty(results[0].OutputPath);
            File.WriteAllText(
                Path.Combine(dir, "sns-export-result.json"),
                System.Text.Json.JsonSerializer.Serialize(new { Mode = "week", Count = results.Count, Files = results }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                System.Text.Encoding.UTF8);
            if (!ok && results.Count > 0)
            {
                Console.Error.WriteLine(results[0].Message);
            }
        }
        else
        {
            var result = exporter.Export(request);
            ok = !string.IsNullOrEmpty(result.OutputPath);
            File.WriteAllText(
                Path.Combine(dir, "sns-export-result.json"),
                System.Text.Json.JsonSerializer.Serialize(new { Mode = "single", File = result }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                System.Text.Encoding.UTF8);
            if (!ok)
            {
                Console.Error.WriteLine(result.Message);
            }
        }
        return ok;
    }

    /// <summary>
    /// Writes the current reading as RTF or print-ready HTML, with report lines built from the
    /// chart. The body is the editor text whenever it is non-null, even if it is empty; otherwise
    /// it is the preview text, and otherwise an empty string.
    /// </summary>
    private static bool ExportTextReport(IServiceProvider provider, string outputDirectory, string? formatText)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        // 'rtf' or 'word' gives RTF; anything else, including no --format, gives HtmlPrint.
        var format = (formatText ?? "").Trim().ToLowerInvariant() switch
        {
            "rtf" or "word" => TextReportFormat.Rtf,
            _ => TextReportFormat.HtmlPrint,
        };

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        var bodyText = shell.ReadingEditorText ?? shell.PreviewText ?? "";
        var lines = ShellViewModel.BuildReportLines(chart, shell.MonthlyCycles, shell.YearSeries);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<ITextReportExporter>();
        // The title uses the chart's display name together with the shell's current reading theme
        // and rule set name, so it matches whatever reading the shell holds.
        var result = exporter.Export(new TextReportExportRequest(
            chart.Input.DisplayName,
            shell.ReadingTheme,
            shell.SelectedRuleSetName,
            bodyText,
            lines,
            dir,
            format,
            profile));
        File.WriteAllText(
            Path.Combine(dir, "text-export-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new { Format = format.ToString(), result.OutputPath, result.BytesWritten, result.Message }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Exports the practice appointments as an iCalendar file for a window of days starting at
    /// --from, which defaults to today.
    /// </summary>
    private static bool ExportIcsCalendar(IServiceProvider provider, string outputDirectory, string? fromText, string? daysText)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var from = !string.IsNullOrWhiteSpace(fromText) && System.DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : System.DateOnly.FromDateTime(DateTime.Now);
        // The day count is at least 1: '--days 0' or '-5' gives 1, and an absent or non-numeric
        // value gives 30.
        var days = int.TryParse(daysText, out var parsedDays) ? Math.Max(parsedDays, 1) : 30;

        // The practice store is initialised before any listing, as in every helper here that reads
        // appointments. At most 5000 appointments are loaded, and filtering them to the window is
        // left to the exporter.
        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var appointments = provider.GetRequiredService<ListAppointmentsUseCase>().ExecuteAsync(5000).GetAwaiter().GetResult();

        var exporter = provider.GetRequiredService<IIcsExporter>();
        // The exporter receives every loaded appointment together with the start date and day
        // count. EventCount in the JSON is the number the exporter reports back.
        var result = exporter.Export(new IcsExportRequest(appointments, from, days, dir));
        File.WriteAllText(
            Path.Combine(dir, "ics-export-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new { FromDate = from.ToString("yyyy-MM-dd"), Days = days, result.EventCount, result.OutputPath, result.Message }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Generates the selected premium PDFs for many customers, one subfolder per customer, and
    /// writes batch-summary.json listing the generated files, skipped names and per-kind errors. A
    /// failure for one customer or one kind is recorded and the loop moves on. Once the edition
    /// check and kind parsing pass, the method returns true even if nothing was produced.
    /// </summary>
    private static bool ExportPremiumBatch(IServiceProvider provider, string outputDirectory, string? kindsText, string? yearText, string? idsText)
    {
        // Outside the premium edition nothing is generated, but batch-summary.json is still
        // written, with an empty OutputPath and the refusal message, and false is returned.
        if (!NumerologyPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("一括量産はプロプレミアム版限定の機能です。");
            var denyDir = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(denyDir);
            File.WriteAllText(
                Path.Combine(denyDir, "batch-summary.json"),
                System.Text.Json.JsonSerializer.Serialize(new { OutputPath = "", Message = "一括量産はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。" }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                System.Text.Encoding.UTF8);
            return false;
        }

        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        IReadOnlyList<PremiumBatchKind> kinds;
        try
        {
            // PremiumBatchKinds.Parse signals bad input with ArgumentException. In that case the
            // message is printed and false is returned before any summary is written.
            kinds = PremiumBatchKinds.Parse(kindsText);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return false;
        }

        var now = DateTime.Now;
        // The year argument is not range-checked. The current moment is captured once, so every
        // chart in the batch shares the same reference day and month.
        var year = int.TryParse(yearText, out var y) ? y : now.Year;
        var today = DateOnly.FromDateTime(now);

        // Ids are split on commas, trimmed, and empty entries dropped: ' 12, ,7 ' gives ["12",
        // "7"]. A null or blank argument gives null, which the planner receives as no filter.
        var idFilter = string.IsNullOrWhiteSpace(idsText) ? null : idsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // Only the first 500 customers returned by an empty-query search are considered, so
        // customers beyond that never reach the planner.
        provider.GetRequiredService<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var allCustomers = provider.GetRequiredService<FortuneKit.Application.Customers.SearchCustomersUseCase>()
            .ExecuteAsync(new FortuneKit.Application.Customers.CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();

        // The planner receives one tuple per loaded customer and splits them into targets and
        // skipped names; the summary reports both counts.
        var selection = PremiumBatchPlanner.SelectTargets(
            allCustomers.Select(c => (c.CustomerId, c.DisplayName, c.Kana, c.BirthDate, c.Gender)),
            idFilter);

        var execute = provider.GetRequiredService<ExecuteReadingUseCase>();
        var engine = provider.GetRequiredService<INumerologyCalculationEngine>();
        var spellingStore = provider.GetRequiredService<ISpellingStore>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();

        var techoExporter = provider.GetRequiredService<IKaiunTechoPdfExporter>();
        var diffExporter = provider.GetRequiredService<IDiffReportPdfExporter>();
        var monthlyExporter = provider.GetRequiredService<IMonthlyDeepReportPdfExporter>();

        var results = new List<object>();
        var errors = new List<object>();

        foreach (var target in selection.Targets)
        {
            // The customer id is appended to the display name, so two customers with the same name
            // get different folders.
            var safeName = SanitizeFileNameSegment(target.DisplayName + "_" + target.CustomerId);
            var perDir = Path.Combine(dir, safeName);
            Directory.CreateDirectory(perDir);

            // A stored roman spelling takes precedence. When none is stored, or it is blank, the
            // kana is romanized with HepburnRomanizer, and a null result becomes an empty string
            // in the profile.
            var spellingRec = spellingStore.Load(target.CustomerId);
            var roman = spellingRec?.RomanSpelling;
            if (string.IsNullOrWhiteSpace(roman))
            {
                roman = NumerologyPro.Core.Services.HepburnRomanizer.ToRomaji(target.Kana);
            }
            var birth = new NumerologyPro.Core.Domain.BirthProfile(target.DisplayName, target.Kana, roman ?? "", spellingRec?.AltSpelling, target.BirthDate, target.Gender);

            NumerologyPro.Core.Domain.NumerologyChart chart;
            try
            {
                // Every chart in the batch uses the Pythagorean base rule set and today's date. If
                // the calculation throws, one error entry with a fixed kind label is recorded and
                // all kinds for that customer are skipped.
                chart = execute.ComputeChart(birth, RuleSetIds.PythagoreanBase, today);
            }
            catch (Exception ex)
            {
                errors.Add(new { target.CustomerId, target.DisplayName, Kind = "(コアナンバー計算)", Error = ex.Message });
                continue;
            }

            foreach (var kind in kinds)
            {
                // Each kind has its own try block, so one failed PDF does not affect the others
                // for the same customer. The error entry records the kind's enum name.
                try
                {
                    switch (kind)
                    {
                        case PremiumBatchKind.KaiunTechoPdf:
                        {
                            var r = techoExporter.Export(new KaiunTechoPdfRequest(target.DisplayName, year, chart, perDir, profile));
                            results.Add(new { target.CustomerId, target.DisplayName, Kind = "techo", r.OutputPath, r.PageCount });
                            break;
                        }
                        case PremiumBatchKind.DiffReportPdf:
                        {
                            // In batch mode the diff report has no earlier reading: both reference
                            // dates are today, no events are passed, and only the six-month
                            // forward timeline and the current snapshot appear.
                            var timeline = NumerologyPro.Core.Services.NumerologyChangeTimelineBuilder.Build(engine, chart, today, today.AddMonths(6));
                            var snapshot = NumerologyPro.Core.Services.NumerologyCockpitSnapshotBuilder.Build(engine, chart, today);
                            // The label joins the personal year and month and, when a current
                            // pinnacle exists, its index and number. For example, a pinnacle with
                            // index 2 and label '7' adds '・第2ピナクル（7）'; with no pinnacle the suffix
                            // is empty.
                            var snapshotLabel = $"パーソナルイヤー {snapshot.ThisYear.Label}・パーソナルマンス {snapshot.ThisMonth.Label}"
                                + (snapshot.CurrentPinnacle is null ? "" : $"・第{snapshot.CurrentPinnacle.Index}ピナクル（{snapshot.CurrentPinnacle.Number.Label}）");
                            var r = diffExporter.Export(new DiffReportPdfRequest(
                                target.DisplayName,
                                today, today,
                                HasPrevious: false,
                                EventsSincePrevious: Array.Empty<NumerologyPro.Core.Services.NumerologyChangeEvent>(),
                                Timeline: timeline,
                                CockpitSnapshot: snapshotLabel,
                                OutputDirectory: perDir,
                                Profile: profile));
                            results.Add(new { target.CustomerId, target.DisplayName, Kind = "diff", r.OutputPath, r.PageCount });
                            break;
                        }
                        case PremiumBatchKind.MonthlyDeepReportPdf:
                        {
                            // The monthly report uses the current month number inside the
                            // requested year. Its chart is recomputed with the first of that month
                            // as the reference date rather than reusing today's chart.
                            var monthDate = new DateOnly(year, now.Month, 1);
                            var monthChart = execute.ComputeChart(birth, RuleSetIds.PythagoreanBase, monthDate);
                            var r = monthlyExporter.Export(new MonthlyDeepReportPdfRequest(target.DisplayName, year, now.Month, monthChart, perDir, profile));
                            results.Add(new { target.CustomerId, target.DisplayName, Kind = "monthly", r.OutputPath, r.PageCount });
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(new { target.CustomerId, target.DisplayName, Kind = kind.ToString(), Error = ex.Message });
                }
            }
        }

        // CustomerCount counts the customers loaded (at most 500), TargetCount counts those the
        // planner chose, and GeneratedCount counts successful files across all kinds, so it can
        // exceed TargetCount when several kinds are selected.
        File.WriteAllText(
            Path.Combine(dir, "batch-summary.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Year = year,
                Month = now.Month,
                Kinds = kinds.Select(k => k.ToString()).ToList(),
                CustomerCount = allCustomers.Count,
                TargetCount = selection.Targets.Count,
                SkippedCount = selection.SkippedNames.Count,
                SkippedNames = selection.SkippedNames,
                GeneratedCount = results.Count,
                ErrorCount = errors.Count,
                Generated = results,
                Errors = errors
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);

        // Zero targets produce only a warning on standard error; the method still returns true and
        // the exit code stays 0.
        if (selection.Targets.Count == 0)
        {
            Console.Error.WriteLine("一括量産の対象0件です（有効な生年月日を持つ顧客が見つかりませんでした）。");
        }
        return true;
    }

    /// <summary>
    /// Each invalid file-name character becomes one underscore, because the name is split on those
    /// characters and rejoined with '_'. For example, 'A/B:C' gives 'A_B_C' and 'a&lt;&gt;b' gives
    /// 'a__b'.
    /// </summary>
    private static string SanitizeFileNameSegment(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("_", name.Split(invalid));
    }

    /// <summary>
    /// Selecting any screen other than the two activation names sets IsActivated to true first.
    /// That unlocks the shell for the rest of the process in both --open-screen and --render-ui.
    /// </summary>
    private static void ApplyScreen(ShellViewModel shell, string screen)
    {
        if (screen.ToLowerInvariant() is not ("activation" or "manual-activation"))
        {
            // 画面UIテストは有償化ロックを外して見せる
            shell.IsActivated = true;
        }
        // Names are lower-cased with the invariant culture before matching, so 'Dashboard' and
        // 'DASHBOARD' both work, and the Japanese alias is unaffected. Unknown names select the
        // chart workbench instead of failing.
        shell.SelectedScreen = screen.ToLowerInvariant() switch
        {
            "diagnostics" or "first-run" => AppScreen.FirstRunDiagnostics,
            "activation" or "manual-activation" => AppScreen.ManualActivation,
            "dashboard" => AppScreen.Dashboard,
            "customers" or "customer" => AppScreen.CustomerManagement,
            "intake" => AppScreen.IntakeExecution,
            "workbench" or "chart" or "numbers" or "core" => AppScreen.ChartWorkbench,
            "karmic" or "details" or "distribution" => AppScreen.ChartDetails,
            "cycles" or "fortune" => AppScreen.FortuneCycles,
            "comparison" or "ruleset" => AppScreen.RuleSetComparison,
            "compatibility" => AppScreen.Compatibility,
            "editor" or "reading-editor" => AppScreen.ReadingTextEditor,
            "pdf" => AppScreen.PdfReport,
            "ruleset-settings" => AppScreen.RuleSetSettings,
            "master-data" or "master" => AppScreen.MasterDataManagement,
            "practice" or "appointments" => AppScreen.Practice,
            "naming" or "ネーミング" => AppScreen.Naming,
            "talk-script" or "talkscript" or "script" => AppScreen.TalkScript,
            "dictionary" or "number-dictionary" or "encyclopedia" => AppScreen.NumberDictionary,
            "learning" or "tutorial" or "learn" => AppScreen.Learning,
            "assistant" or "chat" or "ai-assistant" or "ai" => AppScreen.AiAssistant,
            "studio" or "report-studio" => AppScreen.ReportStudio,
            "calendar" or "world-calendar" or "universal-calendar" => AppScreen.UniversalCalendar,
            "cockpit" or "live" or "live-cockpit" => AppScreen.LiveCockpit,
            "mail-pack" or "mail-reading-pack" or "mail" => AppScreen.MailReadingPack,
            "presentation-mode" or "present" or "presentation" => AppScreen.PresentationMode,
            "bunko" or "library" or "library-viewer" => AppScreen.LibraryViewer,
            "settings" => AppScreen.Settings,
            _ => AppScreen.ChartWorkbench
        };
    }

    /// <summary>
    /// Builds the universal calendar PDF for one year. It needs no person, so unlike most helpers
    /// here it never touches the shell.
    /// </summary>
    private static bool ExportUniversalCalendarPdf(
        IServiceProvider provider,
        string outputDirectory,
        string? yearText)
    {
        var year = int.TryParse(yearText, out var y) ? y : DateTime.Now.Year;
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var exporter = provider.GetRequiredService<IUniversalCalendarPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new UniversalCalendarPdfRequest(year, dir, Profile: profile));
        File.WriteAllText(
            Path.Combine(dir, "calendar-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Exports the takujitsu report for a purpose over a window that starts at --from (default
    /// today) and lasts --days (default 90, passed on without clamping). The person is whoever the
    /// shell holds, computed on demand through EnsureChartComputed.
    /// </summary>
    private static bool ExportTakujitsuReportPdf(IServiceProvider provider, string outputDirectory, string purpose, string? fromText, string? daysText)
    {
        var from = !string.IsNullOrWhiteSpace(fromText) && System.DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : System.DateOnly.FromDateTime(DateTime.Now);
        var days = int.TryParse(daysText, out var parsedDays) ? parsedDays : 90;

        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        var exporter = provider.GetRequiredService<ITakujitsuReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new TakujitsuReportPdfRequest(
            chart.Input.DisplayName,
            purpose,
            from,
            days,
            chart,
            dir,
            profile));

        File.WriteAllText(
            Path.Combine(dir, "takujitsu-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Builds the kaiun techo PDF for one year from the shell's current chart. The year defaults to
    /// the current one and is otherwise passed on unchecked.
    /// </summary>
    private static bool ExportKaiunTechoPdf(IServiceProvider provider, string outputDirectory, string? yearText)
    {
        var year = int.TryParse(yearText, out var y) ? y : DateTime.Now.Year;
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        var exporter = provider.GetRequiredService<IKaiunTechoPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new KaiunTechoPdfRequest(chart.Input.DisplayName, year, chart, dir, profile));

        File.WriteAllText(
            Path.Combine(dir, "techo-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Sample intake values are written first, so fields that --birth and --name do not cover, such
    /// as kana, spelling and gender, always have values. The shell then builds the birth profile
    /// itself and reports invalid input through intakeError.
    /// </summary>
    private static bool ExportMonthlyDeepReportPdf(IServiceProvider provider, string outputDirectory, string? yearText, string? monthText, string? birthText, string? nameText)
    {
        var now = DateTime.Now;
        var year = int.TryParse(yearText, out var y) ? y : now.Year;
        // The month must parse and lie in 1–12, so '--month 13' or 'x' falls back to the current
        // month. The year is taken as given and must lie within DateOnly's 1–9999 range for the
        // reference date below to be constructed.
        var month = int.TryParse(monthText, out var m) && m is >= 1 and <= 12 ? m : now.Month;

        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeKana = "さんぷる たろう";
        shell.IntakeSpelling = "SAMPLE TARO";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) shell.IntakeBirthDateText = birthText.Trim();
        if (!string.IsNullOrWhiteSpace(nameText)) shell.IntakeDisplayName = nameText.Trim();

        // A null profile means the intake did not validate. The shell's own message is printed, or
        // a fixed hint naming --birth and --name when the shell gave no message.
        var birth = shell.BuildBirthProfileFromIntake(out var intakeError);
        if (birth is null)
        {
            Console.Error.WriteLine(intakeError ?? "対象者の入力（--birth/--name）が不正です。");
            return false;
        }

        var execute = provider.GetRequiredService<ExecuteReadingUseCase>();
        var referenceDate = new DateOnly(year, month, 1);
        // The chart uses the shell's selected rule set, with the first day of the requested month
        // as its reference date.
        var chart = execute.ComputeChart(birth, shell.SelectedRuleSetId, referenceDate);

        var exporter = provider.GetRequiredService<IMonthlyDeepReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new MonthlyDeepReportPdfRequest(birth.DisplayName, year, month, chart, dir, profile));

        File.WriteAllText(
            Path.Combine(dir, "monthly-deep-report-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Builds a change report between an earlier reference date and today, together with a
    /// six-month forward timeline and a one-line snapshot of today's personal year, month and
    /// pinnacle.
    /// </summary>
    private static bool ExportDiffReportPdf(IServiceProvider provider, string outputDirectory, string? fromText)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        var engine = provider.GetRequiredService<INumerologyCalculationEngine>();
        var exporter = provider.GetRequiredService<IDiffReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();

        var now = DateOnly.FromDateTime(DateTime.Now);
        // DateOnly.TryParse returns false for null, so without --from hasPrevious is false, the
        // previous reference equals today and the since-previous list is empty. With a valid
        // --from, events between that date and today are built.
        var hasPrevious = DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fromDate);
        var previousReference = hasPrevious ? fromDate : now;

        var eventsSincePrevious = hasPrevious
            ? NumerologyPro.Core.Services.NumerologyChangeTimelineBuilder.Build(engine, chart, previousReference, now)
            : Array.Empty<NumerologyPro.Core.Services.NumerologyChangeEvent>();
        var timeline = NumerologyPro.Core.Services.NumerologyChangeTimelineBuilder.Build(engine, chart, now, now.AddMonths(6));
        var snapshot = NumerologyPro.Core.Services.NumerologyCockpitSnapshotBuilder.Build(engine, chart, now);
        // This uses the same label format as the batch diff report in ExportPremiumBatch, so the
        // two PDFs show the snapshot identically only while both strings stay in step.
        var snapshotSummary = $"パーソナルイヤー {snapshot.ThisYear.Label}・パーソナルマンス {snapshot.ThisMonth.Label}"
            + (snapshot.CurrentPinnacle is null ? "" : $"・第{snapshot.CurrentPinnacle.Index}ピナクル（{snapshot.CurrentPinnacle.Number.Label}）");

        var result = exporter.Export(new DiffReportPdfRequest(
            chart.Input.DisplayName,
            previousReference,
            now,
            hasPrevious,
            eventsSincePrevious,
            timeline,
            snapshotSummary,
            dir,
            profile));

        File.WriteAllText(
            Path.Combine(dir, "diff-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Compares every rule set for one person. The person comes from sample intake values that
    /// --birth and --name can override, and the shell validates them through
    /// BuildBirthProfileFromIntake.
    /// </summary>
    private static bool ExportRuleSetComparisonPdf(IServiceProvider provider, string outputDirectory, string? birthText, string? nameText)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeKana = "さんぷる たろう";
        shell.IntakeSpelling = "SAMPLE TARO";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) shell.IntakeBirthDateText = birthText.Trim();
        if (!string.IsNullOrWhiteSpace(nameText)) shell.IntakeDisplayName = nameText.Trim();

        var birth = shell.BuildBirthProfileFromIntake(out var intakeError);
        if (birth is null)
        {
            Console.Error.WriteLine(intakeError ?? "対象者の入力（--birth/--name）が不正です。");
            return false;
        }

        var execute = provider.GetRequiredService<ExecuteReadingUseCase>();
        // Returns one row per rule set with the core numbers, karmic debts and a difference memo;
        // the catalog descriptors add category and description below.
        var rows = execute.CompareAllRuleSets(birth);

        var catalog = provider.GetRequiredService<IRuleSetCatalog>();
        // ToDictionary throws ArgumentException if the catalog returns two descriptors with the
        // same id. A row whose id has no descriptor gets an empty category and description.
        var descriptors = catalog.GetAll().ToDictionary(d => d.RuleSetId);

        var entries = rows.Select(r =>
        {
            descriptors.TryGetValue(r.RuleSetId, out var rd);
            return new RuleSetComparisonPdfEntry(
                r.RuleSetId,
                r.DisplayName,
                rd?.Category ?? "",
                rd?.Description ?? "",
                r.LifePath,
                r.Expression,
                r.SoulUrge,
                r.Personality,
                r.Birthday,
                r.Maturity,
                r.KarmicDebts,
                r.DifferenceMemo);
        }).ToList();

        var exporter = provider.GetRequiredService<IRuleSetComparisonPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new RuleSetComparisonPdfRequest(birth.DisplayName, entries, dir, profile));

        File.WriteAllText(
            Path.Combine(dir, "ruleset-comparison-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Builds a family compatibility matrix from registered customers rather than from the shell's
    /// intake, so it works without any reading having run.
    /// </summary>
    private static bool ExportFamilyMatrixPdf(IServiceProvider provider, string outputDirectory, string? countText)
    {
        const int MinMembers = 3;
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        // The member count is clamped to 3–6: '--family-count 10' gives 6, '2' gives 3, and an
        // absent value gives 6.
        var desired = int.TryParse(countText, out var n) ? Math.Clamp(n, MinMembers, 6) : 6;

        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var all = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 100, 0)).GetAwaiter().GetResult();
        // Customers whose BirthDate is the default DateOnly value count as having no birth date
        // and are left out. The first ones in search order are taken, from at most 100 loaded.
        var selected = all.Where(c => c.BirthDate != default).Take(desired).ToList();
        if (selected.Count < MinMembers)
        {
            Console.Error.WriteLine($"家族相性マトリクスPDFには顧客が最低{MinMembers}名必要です（有効な生年月日を持つ顧客は現在{selected.Count}名しか登録されていません）。");
            return false;
        }

        var engine = provider.GetRequiredService<INumerologyCalculationEngine>();
        var catalog = provider.GetRequiredService<IRuleSetCatalog>();
        // The matrix always uses the Pythagorean base rule set from the catalog and calls the
        // engine directly with that rule set's profile, regardless of the shell's selected rule
        // set.
        var ruleSet = catalog.GetRequired(RuleSetIds.PythagoreanBase);
        var spellingStore = provider.GetRequiredService<ISpellingStore>();
        var today = DateOnly.FromDateTime(DateTime.Now);

        var members = selected.Select(c =>
        {
            var rec = spellingStore.Load(c.CustomerId);
            var roman = rec?.RomanSpelling;
            if (string.IsNullOrWhiteSpace(roman))
            {
                roman = NumerologyPro.Core.Services.HepburnRomanizer.ToRomaji(c.Kana);
            }
            var profile = new NumerologyPro.Core.Domain.BirthProfile(c.DisplayName, c.Kana, roman ?? "", rec?.AltSpelling, c.BirthDate, c.Gender);
            var chart = engine.Compute(profile, ruleSet.Profile, today);
            return new FamilyMatrixMember(c.DisplayName, chart);
        }).ToList();

        var exporter = provider.GetRequiredService<IFamilyMatrixPdfExporter>();
        var profileStore = provider.GetRequiredService<IPractitionerProfileStore>();
        var practitioner = profileStore.Load();

        // The matrix title is a fixed Japanese family label, and members keep the order in which
        // they were selected.
        var result = exporter.Export(new FamilyMatrixPdfRequest("ご家族", members, dir, practitioner));

        File.WriteAllText(
            Path.Combine(dir, "family-matrix-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Builds a mail reading draft near a target length, together with a PDF that wraps the draft
    /// in the stored greeting, closing and disclaimer templates.
    /// </summary>
    private static bool ExportMailDraft(IServiceProvider provider, string outputDirectory, string? charsText, string? themeText)
    {
        // The target length is clamped to 200–6000 characters: '--chars 100' gives 200, '9000'
        // gives 6000, and an absent value gives 1600.
        var targetChars = int.TryParse(charsText, out var c) ? Math.Clamp(c, 200, 6000) : 1600;
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        // MailDraftBuilder resolves the theme text loosely. The resolved category supplies the id,
        // label and reading theme used below.
        var category = MailDraftBuilder.ResolveCategoryFromLoose(themeText);
        var execute = provider.GetRequiredService<ExecuteReadingUseCase>();
        // The draft comes from a fresh reading of the shell's current person, using the reading
        // theme of the resolved category rather than the shell's own theme.
        var draft = MailDraftBuilder.Build(execute.Execute(chart.Input, shell.SelectedRuleSetId, category.ReadingTheme).Text.DeliveryText, category.Id, targetChars);

        var templates = provider.GetRequiredService<IMailTemplateStore>().Load();
        // {customerName} and {category} are replaced in each template, and a null template yields
        // an empty string.
        string Fill(string t) => (t ?? "").Replace("{customerName}", chart.Input.DisplayName).Replace("{category}", category.Label);

        var pdfExporter = provider.GetRequiredService<IMailReadingPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = pdfExporter.Export(new MailReadingPdfRequest(
            chart.Input.DisplayName, category.Label, targetChars, draft.Text,
            Fill(templates.Greeting), Fill(templates.Closing), Fill(templates.Disclaimer),
            dir, profile));

        // WithinBounds is only written to the JSON summary. The return value depends solely on
        // whether the PDF was written, so a draft outside its bounds still exits with 0.
        var ok = draft.CharCount >= draft.LowerBound && draft.CharCount <= draft.UpperBound;
        var summary = new
        {
            CategoryId = category.Id,
            CategoryLabel = category.Label,
            TargetChars = draft.TargetChars,
            CharCount = draft.CharCount,
            LowerBound = draft.LowerBound,
            UpperBound = draft.UpperBound,
            WithinBounds = ok,
            UsedHeadingCount = draft.UsedHeadings.Count,
            UsedHeadings = draft.UsedHeadings,
            DraftText = draft.Text,
            PdfOutputPath = result.OutputPath,
            PdfPageCount = result.PageCount,
            PdfMessage = result.Message
        };
        File.WriteAllText(
            Path.Combine(dir, "mail-draft-result.json"),
            System.Text.Json.JsonSerializer.Serialize(summary, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);

        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Builds a lecturer kit PDF of steps, a quiz and FAQs derived from one person's chart, at
    /// beginner or intermediate level.
    /// </summary>
    private static bool ExportLecturerKitPdf(IServiceProvider provider, string outputDirectory, string? levelText, string? birthText, string? nameText)
    {
        // 'intermediate' or its Japanese name selects Intermediate; anything else, including no
        // --level, gives Beginner.
        var level = (levelText ?? "").Trim().ToLowerInvariant() switch
        {
            "intermediate" or "中級" => NumerologyPro.Application.Operations.LecturerKitLevel.Intermediate,
            _ => NumerologyPro.Application.Operations.LecturerKitLevel.Beginner,
        };
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeKana = "さんぷる たろう";
        shell.IntakeSpelling = "SAMPLE TARO";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) shell.IntakeBirthDateText = birthText.Trim();
        if (!string.IsNullOrWhiteSpace(nameText)) shell.IntakeDisplayName = nameText.Trim();

        var birth = shell.BuildBirthProfileFromIntake(out var intakeError);
        if (birth is null)
        {
            Console.Error.WriteLine(intakeError ?? "対象者の入力（--birth/--name）が不正です。");
            return false;
        }

        var execute = provider.GetRequiredService<ExecuteReadingUseCase>();
        // The chart uses the shell's selected rule set and no explicit reference date.
        var chart = execute.ComputeChart(birth, shell.SelectedRuleSetId);

        var steps = NumerologyPro.Application.Learning.LecturerKitContentBuilder.BuildSteps(chart, level);
        var quiz = NumerologyPro.Application.Learning.LecturerKitContentBuilder.BuildQuiz(chart, level);
        // Beginner kits carry only the first five FAQ entries from the master catalog;
        // intermediate kits carry all of them.
        var faqSource = level == NumerologyPro.Application.Operations.LecturerKitLevel.Beginner
            ? MasterCatalog.LearningFaq.Take(5).ToList()
            : MasterCatalog.LearningFaq;
        var faqs = faqSource.Select(f => new NumerologyPro.Application.Operations.LecturerKitFaqDto(f.Question, f.Answer)).ToList();

        var exporter = provider.GetRequiredService<ILecturerKitPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        // The request carries the person's birth date and gender but not the name, and the title
        // is fixed.
        var result = exporter.Export(new LecturerKitPdfRequest(
            "数秘術 講師キット",
            birth.BirthDate,
            birth.Gender,
            level,
            steps,
            faqs,
            quiz,
            dir, profile));

        // MaskedStepCount counts the steps whose IsMasked is set and is reported alongside the
        // step, quiz and FAQ totals.
        var summary = new
        {
            Level = level.ToString(),
            StepCount = steps.Count,
            MaskedStepCount = steps.Count(s => s.IsMasked),
            QuizCount = quiz.Count,
            FaqCount = faqs.Count,
            PdfOutputPath = result.OutputPath,
            PdfPageCount = result.PageCount,
            PdfMessage = result.Message
        };
        File.WriteAllText(
            Path.Combine(dir, "lecturer-kit-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(summary, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);

        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Collects the upcoming numerology events for every customer with a birth date. It writes a
    /// dashboard JSON first, then a PDF with one letter per customer that has events in the window,
    /// followed by a JSON of the export result.
    /// </summary>
    private static bool ExportFollowUpPdf(IServiceProvider provider, string outputDirectory, string? monthsText)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        // The look-ahead is 1–3 months: '--months 6' gives 3, '0' gives 1, and an absent value
        // gives 3. 'to' is today plus that many months.
        var months = int.TryParse(monthsText, out var mo) ? Math.Clamp(mo, 1, 3) : 3;
        var today = DateOnly.FromDateTime(DateTime.Now);
        var to = today.AddMonths(months);

        provider.GetRequiredService<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var allCustomers = provider.GetRequiredService<FortuneKit.Application.Customers.SearchCustomersUseCase>()
            .ExecuteAsync(new FortuneKit.Application.Customers.CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();

        // Customers with the default birth date go onto the skipped list by name, and the rest
        // become candidates; both lists come from at most 500 loaded customers.
        var candidates = allCustomers.Where(c => c.BirthDate != default).ToList();
        var skipped = allCustomers.Where(c => c.BirthDate == default).Select(c => c.DisplayName).ToList();

        // Replaces {customerName} with the given name and {category} with a fixed follow-up label.
        // The disclaimer further down is filled with an empty name.
        string Fill(string t, string name) => t.Replace("{customerName}", name).Replace("{category}", "フォローセンターからのお便り");
        var engine = provider.GetRequiredService<INumerologyCalculationEngine>();
        var templates = provider.GetRequiredService<IMailTemplateStore>().Load();

        var letters = new List<NumerologyPro.Application.Operations.FollowUpLetterInput>();
        foreach (var c in candidates)
        {
            // An exception for one customer drops that customer without a trace in the output:
            // there is no letter and no entry in the skipped list.
            try
            {
                var events = NumerologyFollowUpDetector.Detect(
                    engine, c.CustomerId, c.DisplayName, c.BirthDate, c.Gender, today, months);
                // Customers with no events in the window get no letter.
                if (events.Count == 0)
                {
                    continue;
                }
                // This chart, used only for the cockpit label, is built from name, birth date and
                // gender with empty kana and spelling, using the detector's default profile.
                var profile = new NumerologyPro.Core.Domain.BirthProfile(c.DisplayName, "", "", null, c.BirthDate, c.Gender);
                var chart = engine.Compute(profile, NumerologyFollowUpDetector.DefaultProfile, today);
                var cockpit = NumerologyCockpitSnapshotBuilder.Build(engine, chart, today);
                var cockpitLabel = $"パーソナルイヤー {cockpit.ThisYear.Label}・パーソナルマンス {cockpit.ThisMonth.Label}"
                    + (cockpit.CurrentPinnacle is null ? "" : $"・第{cockpit.CurrentPinnacle.Index}ピナクル（{cockpit.CurrentPinnacle.Number.Label}）");
                letters.Add(new NumerologyPro.Application.Operations.FollowUpLetterInput(
                    c.CustomerId,
                    c.DisplayName,
                    cockpitLabel,
                    events,
                    Fill(templates.Greeting, c.DisplayName),
                    Fill(templates.Closing, c.DisplayName)));
            }
            catch
            {
                // 1件の検出失敗は全体停止させない
            }
        }

        // The dashboard JSON is written before the PDF export, so it exists even if the exporter
        // later throws. ByKind counts events per kind across all letters.
        var totalEvents = letters.Sum(l => l.Events.Count);
        File.WriteAllText(
            Path.Combine(dir, "followup-dashboard-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Today = today.ToString("yyyy-MM-dd"),
                ToDate = to.ToString("yyyy-MM-dd"),
                Months = months,
                CustomerCount = allCustomers.Count,
                SkippedCustomerCount = skipped.Count,
                SkippedCustomerNames = skipped,
                FollowUpTargetCount = letters.Count,
                EventCount = totalEvents,
                ByKind = letters.SelectMany(l => l.Events).GroupBy(e => e.Kind).ToDictionary(g => g.Key, g => g.Count()),
                Letters = letters
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);

        var exporter = provider.GetRequiredService<NumerologyPro.Application.Operations.IFollowUpCenterPdfExporter>();
        var profileStore = provider.GetRequiredService<IPractitionerProfileStore>();
        var practitioner = profileStore.Load();
        // The PDF request repeats the window dates, customer count, letters and skipped names from
        // the dashboard JSON, so both outputs describe the same run.
        var result = exporter.Export(new NumerologyPro.Application.Operations.FollowUpCenterPdfRequest(
            today,
            to,
            months,
            allCustomers.Count,
            letters,
            skipped,
            Fill(templates.Disclaimer, ""),
            dir, practitioner));

        File.WriteAllText(
            Path.Combine(dir, "followup-letter-result.json"),
            System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);

        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Builds preparation sheets for one day's appointments, enriching each one with the matching
    /// customer's numbers, latest session and latest cockpit note when a single customer matches.
    /// </summary>
    private static bool ExportPrepSheetPdf(IServiceProvider provider, string outputDirectory, string? dateText)
    {
        var dir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(dir);

        var targetDate = !string.IsNullOrWhiteSpace(dateText) && DateOnly.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : DateOnly.FromDateTime(DateTime.Now);

        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        provider.GetRequiredService<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();

        var allAppointments = provider.GetRequiredService<ListAppointmentsUseCase>().ExecuteAsync(2000).GetAwaiter().GetResult();
        // The day filter compares the local date of ScheduledAt with the target, so an appointment
        // is grouped by its local calendar day rather than its UTC date.
        var dayAppointments = allAppointments
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == targetDate)
            .ToList();

        var customers = provider.GetRequiredService<FortuneKit.Application.Customers.SearchCustomersUseCase>()
            .ExecuteAsync(new FortuneKit.Application.Customers.CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        var listReadingSessions = provider.GetRequiredService<FortuneKit.Application.Customers.ListReadingSessionsUseCase>();
        var noteStore = provider.GetRequiredService<ICockpitNoteStore>();
        var spellingStore = provider.GetRequiredService<ISpellingStore>();
        var engine = provider.GetRequiredService<INumerologyCalculationEngine>();

        var inputs = dayAppointments.Select(a =>
        {
            // An appointment is linked to a customer only when the display name equals the trimmed
            // appointment name exactly, including case. One match gives a lookup; no match gives
            // none; several matches give none and set the ambiguity flag.
            var matches = customers.Where(c => c.DisplayName == a.CustomerName.Trim()).ToList();
            var matched = matches.Count == 1 ? matches[0] : null;
            var ambiguous = matches.Count > 1;

            NumerologyPro.Application.Operations.PrepSheetContentBuilder.CustomerLookup? lookup = null;
            if (matched is not null)
            {
                var roman = spellingStore.Load(matched.CustomerId)?.RomanSpelling;
                if (string.IsNullOrWhiteSpace(roman))
                {
                    roman = NumerologyPro.Core.Services.HepburnRomanizer.ToRomaji(matched.Kana);
                }
                lookup = new NumerologyPro.Application.Operations.PrepSheetContentBuilder.CustomerLookup(
                    matched.CustomerId,
                    matched.DisplayName,
                    roman ?? "",
                    matched.BirthDate,
                    matched.Gender);
            }

            // The latest session is the first entry of a one-item listing, and the latest note is
            // the one with the greatest SavedAt. Both are null when there is no single matching
            // customer.
            var latestSession = matched is null
                ? null
                : listReadingSessions.ExecuteAsync(matched.CustomerId, 1).GetAwaiter().GetResult().FirstOrDefault();

            var latestNote = matched is null
                ? null
                : noteStore.Load(matched.CustomerId).OrderByDescending(n => n.SavedAt).FirstOrDefault();

            return NumerologyPro.Application.Operations.PrepSheetContentBuilder.Build(
                engine, a, lookup, targetDate, latestSession, latestNote, isAmbiguousMatch: ambiguous);
        }).ToList();

        var exporter = provider.GetRequiredService<IPrepSheetPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new PrepSheetPdfRequest(targetDate, inputs, dir, profile));

        // AppointmentCount counts all of the day's appointments, including those with no matched
        // customer.
        File.WriteAllText(
            Path.Combine(dir, "prepsheet-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                TargetDate = targetDate.ToString("yyyy-MM-dd"),
                AppointmentCount = dayAppointments.Count,
                result.OutputPath,
                result.PageCount,
                result.Message
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);

        if (!string.IsNullOrEmpty(result.OutputPath))
        {
            return true;
        }

        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// <summary>
    /// Returns the shell's chart. When there is none, the reading runs once and LastChart is polled
    /// every 100 ms for up to 100 rounds, about ten seconds. If no chart appears,
    /// InvalidOperationException is thrown and propagates out of the calling export helper.
    /// </summary>
    private static NumerologyPro.Core.Domain.NumerologyChart EnsureChartComputed(ShellViewModel shell)
    {
        if (shell.LastChart is null)
        {
            shell.ExecuteReadingCommand.Execute(null);
            for (var i = 0; i < 100 && shell.LastChart is null; i++)
            {
                Thread.Sleep(100);
            }
        }

        return shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for CLI PDF export.");
    }

    /// <summary>
    /// Runs the text polisher once and records timing and whether the local model was used. With
    /// --ai-test-short a fixed three-line sample is polished; otherwise the input is the shell's
    /// current preview text, which is empty when no reading has run.
    /// </summary>
    private static void RunAiTest(System.IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var polisher = provider.GetRequiredService<ILocalTextPolisher>();

        string sample;
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--ai-test-short", StringComparison.OrdinalIgnoreCase)))
        {
            sample = """
                【ライフパス 32/5（人生の幹・運命数）】
                変化と自由を求める行動の数です。新しい環境や経験への適応が早く、行動範囲の広さが強みです。
                今年のパーソナルイヤーは1で、新しいことを始めるのに向く年回りです。
                """;
        }
        else
        {
            var shell = provider.GetRequiredService<ShellViewModel>();
            sample = shell.PreviewText ?? "";
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Task.Run starts PolishAsync on a thread-pool thread, so its continuations do not need
        // the UI thread, which is blocked by the wait here.
        var result = Task.Run(() => polisher.PolishAsync(sample)).GetAwaiter().GetResult();
        sw.Stop();

        // ModelDetected reports ModelPath from the same host singleton that the polisher uses.
        var host = provider.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>();

        var summary = new
        {
            ModelDetected = host.ModelPath,
            UsedLocalModel = result.UsedLocalModel,
            Mode = result.Mode,
            ElapsedMs = sw.ElapsedMilliseconds,
            InputLength = sample.Length,
            OutputLength = result.Text.Length,
            Input = sample,
            Output = result.Text,
            Notes = result.Notes
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(summary,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Sends one chat question through the shell's SendChatCommand on a thread-pool thread, waits
    /// for it and records the reply with timing and AI availability.
    /// </summary>
    private static void RunChatTest(System.IServiceProvider provider, string path, string question)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Task.Run(async () =>
        {
            shell.ChatInput = question;
            await shell.SendChatCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();

        // The answer is the last message that is neither from the user nor the welcome message.
        // '(回答なし)' is recorded when no such message exists.
        var lastReply = shell.ChatMessages.LastOrDefault(m => !m.IsUser && !m.IsWelcome)?.Text ?? "(回答なし)";
        var host = provider.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>();

        var summary = new
        {
            Question = question,
            Answer = lastReply,
            ElapsedMs = sw.ElapsedMilliseconds,
            ChartLoaded = shell.LastChart is not null,
            AiAvailable = host.IsAvailable()
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(summary,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }

    /// <summary>SNS投稿用AI文案のスモークテスト（AIが利用できない場合はオフライン整文にフォールバック）。</summary>
    private static void RunSocialPostTest(System.IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var shell = provider.GetRequiredService<ShellViewModel>();
        // The shell is marked activated and given the fixed sample person. The reading is then run
        // and LastChart polled for up to about ten seconds before the post is generated, so the
        // generator works on that chart when it appears in time.
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeKana = "さんぷる たろう";
        shell.IntakeSpelling = "SAMPLE TARO";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeGenderText = "男";
        shell.ExecuteReadingCommand.Execute(null);
        for (var i = 0; i < 100 && shell.LastChart is null; i++)
        {
            Thread.Sleep(100);
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        Task.Run(async () =>
        {
            await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();

        var draft = shell.SocialPostDraftText ?? "";
        var host = provider.GetRequiredService<FortuneKit.LocalAi.LlamaServerHost>();

        // The three Contains flags record whether the draft includes the sample's given name,
        // surname or roman spelling. They are only reported and affect nothing else.
        var summary = new
        {
            ChartLoaded = shell.LastChart is not null,
            ElapsedMs = sw.ElapsedMilliseconds,
            AiAvailable = host.IsAvailable(),
            SocialPostStatus = shell.SocialPostStatus,
            SocialPostDraftText = draft,
            DraftLength = draft.Length,
            DraftContainsSampleGivenName = draft.Contains("太郎", StringComparison.Ordinal),
            DraftContainsSampleSurname = draft.Contains("サンプル", StringComparison.Ordinal),
            DraftContainsSampleSpelling = draft.Contains("SAMPLE TARO", StringComparison.OrdinalIgnoreCase),
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(summary,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Records the shell's state at startup and again after selecting the first customer and
    /// running one reading, then probes the trial date window. PASS requires a completed reading
    /// and all three trial checks.
    /// </summary>
    private static void RunSelfTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // These values are read before StartWorkCommand runs, so the report can set the startup
        // state against the state after work starts and the reading completes.
        var chart = shell.LastChart;
        var chartSummary = chart is null
            ? "—"
            : $"LP {chart.LifePath.Label} / EX {chart.Expression.Label} / SO {chart.SoulUrge.Label} / PE {chart.Personality.Label}";
        var screenTitle = shell.CurrentScreenTitle;
        var locked = shell.IsLocked;
        var navEnabled = shell.IsNavigationEnabled;

        shell.StartWorkCommand.Execute(null);

        // FirstOrDefault selects the first customer, or null when there are none; the reading then
        // runs on that selection.
        shell.SelectedCustomer = shell.Customers.FirstOrDefault();
        // The reading is awaited, so the probe below and the result see its outcome.
        Task.Run(async () =>
        {
            await shell.ExecuteReadingCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();

        var chartFinal = shell.LastChart;

        // トライアルの日付枠の境界を実際に入力させて検証する（資格・入力日付・画面は検証後に戻す）
        var trialProbe = ProbeTrialInputWindow(shell);

        // readingExecuted requires both a final chart and non-empty preview text.
        // ReadingSectionCount below counts the '【' markers: '【A】x【B】y' splits into three parts,
        // giving 2.
        var readingExecuted = chartFinal is not null && !string.IsNullOrEmpty(shell.PreviewText);
        // The overall Result needs only the reading and the three trial acceptance checks.
        // IsLocked, the navigation values and the rule-set count from the probe are reported but
        // do not affect it.
        var result = new
        {
            Result = readingExecuted && trialProbe is { RejectsOutOfRange: true, RejectMessageShown: true, AcceptsInRange: true } ? "PASS" : "FAIL",
            IsTrialAtStartup = shell.IsTrial,
            TrialWindow = $"{FortuneKit.Licensing.TrialInputPolicy.WindowStart:yyyy/MM/dd}〜{FortuneKit.Licensing.TrialInputPolicy.WindowEnd:yyyy/MM/dd}",
            TrialIsLocked = trialProbe.IsLocked,
            TrialNavCount = trialProbe.NavCount,
            TrialNavScreens = trialProbe.NavScreens,
            TrialRuleSetCount = trialProbe.RuleSetCount,
            TrialRejectsOutOfRange = trialProbe.RejectsOutOfRange,
            TrialRejectMessageShown = trialProbe.RejectMessageShown,
            TrialAcceptsInRange = trialProbe.AcceptsInRange,
            ProductName = shell.ProductName,
            CurrentScreenTitle = shell.CurrentScreenTitle,
            RecommendedAiMode = shell.RecommendedAiMode,
            LicenseState = shell.LicenseState,
            NavCount = shell.NavItems.Count,
            RuleSetCount = shell.RuleSets.Count,
            CustomerCount = shell.Customers.Count,
            DiagnosticsCount = shell.DiagnosticsLines.Count,
            ProductNameHasOnlyPublicTitle = shell.ProductName == "数秘術プロ鑑定ソフト",
            StartupChartComputed = chart is not null,
            StartupCoreNumbers = chartSummary,
            StartupScreen = screenTitle,
            StartupIsLocked = locked,
            StartupNavEnabled = navEnabled,
            ScreenAfterReading = shell.CurrentScreenTitle,

            ReadingExecuted = readingExecuted,
            Spelling = chartFinal?.NormalizedSpelling,
            LifePath = chartFinal?.LifePath.Label,
            Expression = chartFinal?.Expression.Label,
            SoulUrge = chartFinal?.SoulUrge.Label,
            Personality = chartFinal?.Personality.Label,
            Birthday = chartFinal?.Birthday.Label,
            Maturity = chartFinal?.Maturity.Label,
            PersonalYear = chartFinal?.PersonalYear.Label,
            PinnacleCount = chartFinal?.Pinnacles.Count ?? 0,
            ChallengeCount = chartFinal?.Challenges.Count ?? 0,
            HiddenPassions = chartFinal is null ? "" : string.Join("・", chartFinal.HiddenPassions),
            KarmicLessons = chartFinal is null ? "" : string.Join("・", chartFinal.KarmicLessons),
            KarmicDebts = chartFinal is null ? "" : string.Join("・", chartFinal.KarmicDebts.Select(k => $"{k.Source}{k.Debt}")),
            YearSeriesCount = shell.YearSeries.Count,
            MonthlyCycleCount = shell.MonthlyCycles.Count,
            RuleSetComparisonCount = shell.RuleSetComparisonRows.Count,
            LuckyDayCount = shell.LuckyDays.Count,
            AppointmentCount = shell.Appointments.Count,
            ReadingLength = (shell.PreviewText ?? string.Empty).Length,
            ReadingSectionCount = (shell.PreviewText ?? string.Empty).Split('【').Length - 1,
            ReadingPreviewHead = (shell.PreviewText ?? string.Empty).Length > 40 ? shell.PreviewText![..40] : shell.PreviewText,
        };

        // Without an encoding argument, File.WriteAllText writes UTF-8 with no byte-order mark,
        // unlike the export result files that pass Encoding.UTF8.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>トライアルの境界を実際に入力させて検証する（窓外は拒否・窓内は許可。最後に状態を完全に戻す）。</summary>
    private static TrialProbeResult ProbeTrialInputWindow(ShellViewModel shell)
    {
        // The activation flag, intake date and screen are saved here and restored in finally,
        // whether or not a check throws; the restore order is date, then activation, then screen.
        var wasActivated = shell.IsActivated;
        var savedDate = shell.IntakeBirthDateText;
        var savedScreen = shell.SelectedScreen;
        try
        {
            // Navigation, rule-set and lock values are read right after IsActivated becomes false,
            // so they describe the trial state.
            shell.IsActivated = false; // トライアル状態（体験版判定）にする
            var navCount = shell.NavItems.Count;
            var navScreens = string.Join("/", shell.NavItems.Select(n => n.Screen));
            var ruleSetCount = shell.RuleSets.Count;
            var locked = shell.IsLocked;
            var chartBefore = shell.LastChart;

            // 窓外（終了日の翌日）の入力は拒否される
            shell.StatusMessage = null;
            // One day past the window end must be rejected. Rejection counts only if LastChart is
            // still the same object as before the assignment and StatusMessage equals the policy's
            // out-of-range message; clearing StatusMessage first keeps an older message from
            // counting.
            shell.IntakeBirthDateText = FortuneKit.Licensing.TrialInputPolicy.WindowEnd.AddDays(1).ToString("yyyy/MM/dd");
            var rejected = ReferenceEquals(shell.LastChart, chartBefore);
            var rejectMessageShown = shell.StatusMessage == FortuneKit.Licensing.TrialInputPolicy.OutOfRangeMessage;

            // 窓内（開始日）の入力は許可される
            shell.StatusMessage = null;
            // The window start itself must be accepted, which shows as LastChart holding a chart
            // whose input birth date is exactly that date. The yyyy/MM/dd text matches the intake
            // format used by the sample data in this class.
            shell.IntakeBirthDateText = FortuneKit.Licensing.TrialInputPolicy.WindowStart.ToString("yyyy/MM/dd");
            var accepted = shell.LastChart is not null && shell.LastChart.Input.BirthDate == FortuneKit.Licensing.TrialInputPolicy.WindowStart;

            return new TrialProbeResult(locked, navCount, navScreens, ruleSetCount, rejected, rejectMessageShown, accepted);
        }
        finally
        {
            shell.IntakeBirthDateText = savedDate;
            shell.IsActivated = wasActivated;
            shell.SelectedScreen = savedScreen;
        }
    }

    /// <summary>
    /// Holds the trial probe's findings; RunSelfTest copies them into its JSON under Trial-prefixed
    /// names and uses the three boolean checks for PASS.
    /// </summary>
    private sealed record TrialProbeResult(
        bool IsLocked,
        int NavCount,
        string NavScreens,
        int RuleSetCount,
        bool RejectsOutOfRange,
        bool RejectMessageShown,
        bool AcceptsInRange);

    /// <summary>顧客2名で相性鑑定を実行し、相性PDFを書き出せるか検証する。</summary>
    private static void RunVerifyCompat(System.IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        var wasActivated = shell.IsActivated;
        shell.IsActivated = true;
        // MainWindow を構築しておく
        provider.GetRequiredService<MainWindow>();

        // 相性検証用の顧客2名を登録する
        shell.IntakeDisplayName = "検証 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeGenderText = "男";
        // Each CreateCustomerCommand uses the current intake fields, and SelectedCustomer is read
        // right after it, so A and B are whatever the shell has selected after each creation.
        shell.CreateCustomerCommand.Execute(null);
        var shellCustomerA = shell.SelectedCustomer;

        shell.IntakeDisplayName = "検証 花子";
        shell.IntakeBirthDateText = "1990/03/03";
        shell.IntakeGenderText = "女";
        shell.CreateCustomerCommand.Execute(null);
        var shellCustomerB = shell.SelectedCustomer;

        // The compatibility partner and the screen are set before the command runs. An exception
        // from the command is caught and stored so the JSON is still written.
        shell.SelectedCompatibilityCustomerB = shellCustomerA;
        shell.SelectedScreen = AppScreen.Compatibility;
        Exception? compatError = null;
        try
        {
            shell.ExecuteCompatibilityCommand.Execute(null);
        }
        catch (Exception ex)
        {
            compatError = ex;
        }

        Exception? pdfError = null;
        string? pdfPath = null;
        // The PDF step runs only when a compatibility result exists. Output goes to a fixed temp
        // subfolder with the per-save location prompt turned off, so no dialog waits for input.
        if (compatError is null && shell.LastCompatibility is not null)
        {
            shell.PdfSaveFolder = Path.Combine(Path.GetTempPath(), "numerology-pro-verify-compat-pdf");
            shell.AskPdfLocationEachTime = false;
            try
            {
                shell.ExportPdfReportCommand.ExecuteAsync("compatibility").GetAwaiter().GetResult();
                // The output path is taken from the second line of PdfStatusMessage: a message
                // 'saved\nC:\Temp\x.pdf' gives 'C:\Temp\x.pdf'. A one-line message leaves the path
                // null, and the PDF check then fails.
                var reportLines = (shell.PdfStatusMessage ?? "").Split('\n');
                pdfPath = reportLines.Length > 1 ? reportLines[1].Trim() : null;
            }
            catch (Exception ex)
            {
                pdfError = ex;
            }
        }

        // The overall Result depends only on the compatibility run. PdfResult is judged separately
        // and also requires the file to exist on disk, and PdfBytes is 0 when it does not.
        var result = new
        {
            Result = compatError is null && shell.LastCompatibility is not null ? "PASS" : "FAIL",
            Exception = compatError?.ToString(),
            StatusMessage = shell.StatusMessage,
            SelectedScreen = shell.SelectedScreen.ToString(),
            LastCompatibilityIsNull = shell.LastCompatibility is null,
            CustomerCount = shell.Customers.Count,
            CustomerA = shellCustomerA?.DisplayName,
            CustomerB = shellCustomerB?.DisplayName,
            PdfResult = pdfError is null && pdfPath is not null && File.Exists(pdfPath) ? "PASS" : "FAIL",
            PdfException = pdfError?.ToString(),
            PdfStatusMessage = shell.PdfStatusMessage,
            PdfOutputPath = pdfPath,
            PdfBytes = pdfPath is not null && File.Exists(pdfPath) ? new FileInfo(pdfPath).Length : 0L
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
