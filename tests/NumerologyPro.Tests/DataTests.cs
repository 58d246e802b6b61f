/*
 * The kit's data jobs wired as App.ConfigureServices wires them: the SQLite stores on the database
 * NumerologyAppPlatform.CreateDataOptions names (under a temporary NUMEROLOGY_PRO_DATA_DIR, with its
 * derived key), the customer, session and practice use cases, backup and restore, first-run
 * diagnostics, the start-up route and the JSON stores on temporary paths.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Licensing;
using FortuneKit.Security;
using Microsoft.Data.Sqlite;
using NumerologyPro.Desktop;

namespace NumerologyPro.Tests;

public sealed class DataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("np-data-").FullName;
    private readonly SqliteDataOptions _options;
    private readonly ICustomerRepository _customers;
    private readonly IPracticeRepository _practice;

    public DataTests()
    {
        _options = OptionsFor(Path.Combine(_dir, "data"));
        var connections = new SqliteConnectionFactory(_options);
        _customers = new SqliteCustomerRepository(connections);
        _practice = new SqlitePracticeRepository(connections);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task CustomersAreCreatedSearchedUpdatedAndDeleted()
    {
        await new InitializeCustomerStoreUseCase(_customers).ExecuteAsync();
        var create = new CreateCustomerUseCase(_customers);
        var hanako = await create.ExecuteAsync(new("山田 花子", "やまだ はなこ", new DateOnly(1990, 5, 12), new TimeOnly(7, 30), Gender.Female, "", ""));
        var taro = await create.ExecuteAsync(new("山本 太郎", "やまもと たろう", new DateOnly(1985, 6, 15), null, Gender.Male, "", ""));
        await create.ExecuteAsync(new("佐藤 次郎", "さとう じろう", default, null, Gender.Unspecified, "090-0000-0000", "紹介"));
        var search = new SearchCustomersUseCase(_customers);

        Assert.Equal(new[] { "佐藤 次郎", "山本 太郎", "山田 花子" }, (await search.ExecuteAsync(new("", 100, 0))).Select(c => c.DisplayName));
        Assert.Equal(new[] { "山本 太郎", "山田 花子" }, (await search.ExecuteAsync(new("山", 100, 0))).Select(c => c.DisplayName));
        var jiro = Assert.Single(await search.ExecuteAsync(new(" さとう", 100, 0)));
        Assert.Equal(("090-0000-0000", "紹介", default(DateOnly)), (jiro.Contact, jiro.Notes, jiro.BirthDate));
        Assert.Equal("山本 太郎", Assert.Single(await search.ExecuteAsync(new("", 1, 1))).DisplayName);

        var updated = await new UpdateCustomerUseCase(_customers).ExecuteAsync(
            new(hanako.CustomerId, "田中 花子", "たなか はなこ", hanako.BirthDate, hanako.BirthTime, Gender.Female, "", ""));
        await new DeleteCustomerUseCase(_customers).ExecuteAsync(taro.CustomerId, CancellationToken.None);

        Assert.Equal(("田中 花子", new TimeOnly(7, 30)), (updated.DisplayName, updated.BirthTime));
        Assert.Empty(await search.ExecuteAsync(new("山", 100, 0)));
        Assert.Equal(new[] { "佐藤 次郎", "田中 花子" }, (await search.ExecuteAsync(new("", 100, 0))).Select(c => c.DisplayName));
    }

    [Fact]
    public async Task DatabaseFileIsEncryptedWithTheDerivedKey()
    {
        await new InitializeCustomerStoreUseCase(_customers).ExecuteAsync();

        var head = File.ReadAllBytes(_options.DatabasePath)[..16];
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(head));
        Assert.Equal(64, _options.DatabaseKey.Length);
        using var wrongKey = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _options.DatabasePath, Password = "wrong", Pooling = false }.ToString());
        Assert.Equal(26, Assert.Throws<SqliteException>(() => wrongKey.Open()).SqliteErrorCode); // SQLITE_NOTADB
    }

    [Fact]
    public async Task ReadingSessionsAreListedNewestFirstAndGoWithTheirCustomer()
    {
        var customer = await new CreateCustomerUseCase(_customers).ExecuteAsync(new("山田 花子", "やまだ はなこ", new DateOnly(1990, 5, 12), null, Gender.Female, "", ""));
        var record = new CreateReadingSessionUseCase(_customers);
        await record.ExecuteAsync(new(customer.CustomerId, "PYTHAGOREAN", "総合鑑定", "", "", "", "", ""));
        await record.ExecuteAsync(new(customer.CustomerId, "CHALDEAN", "恋愛", "", "", "下書き", "", ""));
        var list = new ListReadingSessionsUseCase(_customers);

        var sessions = await list.ExecuteAsync(customer.CustomerId, 50);
        Assert.Equal(new[] { "恋愛", "総合鑑定" }, sessions.Select(s => s.Theme));
        Assert.Equal(("CHALDEAN", "下書き"), (sessions[0].RuleSetId, sessions[0].DraftText));
        Assert.Equal("恋愛", Assert.Single(await list.ExecuteAsync(customer.CustomerId, 1)).Theme);
        Assert.Equal("恋愛", (await new SearchCustomersUseCase(_customers).ExecuteAsync(new("", 10, 0)))[0].LastReadingTheme);

        await new DeleteCustomerUseCase(_customers).ExecuteAsync(customer.CustomerId, CancellationToken.None);
        Assert.Empty(await list.ExecuteAsync(customer.CustomerId, 50));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => record.ExecuteAsync(new(customer.CustomerId, "X", "総合鑑定", "", "", "", "", "")));
    }

    [Fact]
    public async Task AppointmentsGiveRevenueSummaryAndMonthByMonth()
    {
        await new InitializePracticeStoreUseCase(_practice).ExecuteAsync();
        var now = DateTimeOffset.Now;
        var thisMonth = new DateTimeOffset(new DateTime(now.Year, now.Month, 1, 0, 0, 0));
        var create = new CreateAppointmentUseCase(_practice);
        await create.ExecuteAsync(new("山田 花子", thisMonth.AddMonths(-2).AddDays(9), 10000, "対面鑑定", "予約", ""));
        await create.ExecuteAsync(new("山本 太郎", thisMonth, 30000, "対面鑑定", "予約", ""));
        await create.ExecuteAsync(new("佐藤 次郎", now.AddDays(40), 5000, "電話鑑定", "予約", ""));

        var list = await new ListAppointmentsUseCase(_practice).ExecuteAsync(50);
        Assert.Equal(new[] { "佐藤 次郎", "山本 太郎", "山田 花子" }, list.Select(a => a.CustomerName));
        Assert.Equal((thisMonth, 30000), (list[1].ScheduledAt, list[1].Fee));
        Assert.Equal(new RevenueSummaryDto(1, 30000, 2, 40000, 1), await new GetRevenueSummaryUseCase(_practice).ExecuteAsync());
        var months = await new GetMonthlyRevenueUseCase(_practice).ExecuteAsync(3);
        Assert.Equal(
            new[] { new MonthlyRevenueDto(thisMonth.AddMonths(-2).ToString("yyyy/MM", CultureInfo.InvariantCulture), 1, 10000), new(thisMonth.AddMonths(-1).ToString("yyyy/MM", CultureInfo.InvariantCulture), 0, 0), new(thisMonth.ToString("yyyy/MM", CultureInfo.InvariantCulture), 1, 30000) },
            months);
        await Assert.ThrowsAsync<ArgumentException>(() => create.ExecuteAsync(new("山田 花子", now, -1, "", "予約", "")));
    }

    [Fact]
    public async Task BackupRestoresEarlierRowsAndRefusesFileWithoutPrefix()
    {
        var create = new CreateCustomerUseCase(_customers);
        await create.ExecuteAsync(new("山田 花子", "やまだ はなこ", new DateOnly(1990, 5, 12), null, Gender.Female, "", ""));
        var backups = new EncryptedBackupService(_options.DatabasePath, NumerologyAppPlatform.BackupFormat);
        var file = new CreateBackupUseCase(backups).Execute(Path.Combine(_dir, "Backups"));
        await create.ExecuteAsync(new("山本 太郎", "やまもと たろう", new DateOnly(1985, 6, 15), null, Gender.Male, "", ""));
        var stranger = Path.Combine(_dir, "plain.bak");
        File.WriteAllBytes(stranger, File.ReadAllBytes(_options.DatabasePath));

        Assert.StartsWith("NUMEROLOGY_BACKUP_V1", Encoding.ASCII.GetString(File.ReadAllBytes(file)[..20]));
        Assert.Throws<InvalidDataException>(() => new RestoreBackupUseCase(backups).Execute(stranger));
        Assert.Equal(2, (await new SearchCustomersUseCase(_customers).ExecuteAsync(new("", 10, 0))).Count);
        var other = new EncryptedBackupService(_options.DatabasePath, NumerologyAppPlatform.BackupFormat with { ProtectionEntropy = "other" });
        Assert.Throws<InvalidDataException>(() => other.RestoreBackup(file));

        new RestoreBackupUseCase(backups).Execute(file);
        Assert.Equal("山田 花子", Assert.Single(await new SearchCustomersUseCase(_customers).ExecuteAsync(new("", 10, 0))).DisplayName);
    }

    [Fact]
    public void FirstRunDiagnosticsThenStartupRouteForTrialAndActivatedRuns()
    {
        var appState = new JsonAppStateStore(Path.Combine(_dir, "app-state.json"));
        var tokenPath = Path.Combine(_dir, "license-premium.token");
        var program = new LicenseManager(new LicenseService(), NumerologyAppPlatform.LicensePublicKeyPem, tokenPath);
        var route = new GetStartupRouteUseCase(appState, program);
        Assert.Equal(StartupRoute.FirstRunDiagnostics, route.Execute(allowTrial: true));

        var report = new RunFirstDiagnosticsUseCase(new DiagnosticsService(new SystemEnvironmentProbe("NumerologyPro"), _options), appState).Execute();

        Assert.Equal(new[] { "OS", ".NET ランタイム", "空き容量", "データフォルダ" }, report.Checks.Select(c => c.Name));
        Assert.True(report.AllPassed, string.Join("\n", report.Checks));
        Assert.Contains(Path.Combine(_dir, "data"), report.Checks[3].Detail);
        Assert.Equal(StartupRoute.Trial, route.Execute(allowTrial: true));
        Assert.Equal(StartupRoute.ManualActivation, route.Execute(allowTrial: false));

        // A later run with an activated licence, on a key pair made here for a manager built here.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var testManager = new LicenseManager(new LicenseService(), key.ExportSubjectPublicKeyInfoPem(), tokenPath);
        testManager.Activate(new LicenseService().IssueToken("PRO-LICENSE", [], key, "test").Compact);
        Assert.Equal(StartupRoute.Dashboard, new GetStartupRouteUseCase(appState, testManager).Execute(allowTrial: true));
        Assert.Equal(StartupRoute.Trial, route.Execute(allowTrial: true));
    }

    [Fact]
    public void PractitionerProfileAndAppStateAreSavedAndReadBack()
    {
        var profilePath = Path.Combine(_dir, "state", "practitioner-profile.json");
        var defaults = new PractitionerProfile("数秘術プロ", "本鑑定は参考情報です。");
        Assert.Equal(defaults, new JsonPractitionerProfileStore(profilePath, defaults).Load());

        new JsonPractitionerProfileStore(profilePath, defaults).Save(new PractitionerProfile("星の窓", "占いは指針です。"));
        var statePath = Path.Combine(_dir, "state", "app-state.json");
        new JsonAppStateStore(statePath).SetLastPdfFolder(Path.Combine(_dir, "pdf"));
        File.WriteAllText(Path.Combine(_dir, "broken.json"), "{ not json");

        Assert.Equal(new PractitionerProfile("星の窓", "占いは指針です。"), new JsonPractitionerProfileStore(profilePath, defaults).Load());
        Assert.Equal(new AppStateData(false, Path.Combine(_dir, "pdf")), new JsonAppStateStore(statePath).Load());
        Assert.Equal(defaults, new JsonPractitionerProfileStore(Path.Combine(_dir, "broken.json"), defaults).Load());
    }

    [Fact]
    public async Task EmptyNameIsRefusedAndNothingStored()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => new CreateCustomerUseCase(_customers).ExecuteAsync(new("  ", "かな", new DateOnly(1990, 1, 1), null, Gender.Unspecified, "", "")));
        await Assert.ThrowsAsync<ArgumentException>(() => new UpdateCustomerUseCase(_customers).ExecuteAsync(new("C-1", "", "", default, null, Gender.Unspecified, "", "")));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => new UpdateCustomerUseCase(_customers).ExecuteAsync(new("C-1", "名前", "", default, null, Gender.Unspecified, "", "")));
        Assert.Empty(await new SearchCustomersUseCase(_customers).ExecuteAsync(new("", 10, 0)));
    }

    [Fact]
    public async Task DataFolderThatCannotBeWrittenFailsStoreAndDiagnostics()
    {
        // A folder below a plain file cannot be created, even for root.
        var blocker = Path.Combine(_dir, "blocker");
        File.WriteAllText(blocker, "");
        var options = OptionsFor(Path.Combine(blocker, "data"));
        var appState = new JsonAppStateStore(Path.Combine(_dir, "app-state.json"));

        await Assert.ThrowsAnyAsync<IOException>(() => new InitializeCustomerStoreUseCase(new SqliteCustomerRepository(new SqliteConnectionFactory(options))).ExecuteAsync());
        var report = new RunFirstDiagnosticsUseCase(new DiagnosticsService(new SystemEnvironmentProbe("NumerologyPro"), options), appState).Execute();

        var folder = report.Checks.Single(c => c.Name == "データフォルダ");
        Assert.False(folder.Passed);
        Assert.StartsWith("書き込みできません", folder.Detail);
        Assert.False(appState.Load().FirstRunCompleted);
    }

    /// <summary>The options App registers, read right after pointing NUMEROLOGY_PRO_DATA_DIR at the folder.</summary>
    private static SqliteDataOptions OptionsFor(string dataDirectory)
    {
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", dataDirectory);
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DB_KEY", null);
        return NumerologyAppPlatform.CreateDataOptions();
    }
}
