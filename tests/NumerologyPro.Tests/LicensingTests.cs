/*
 * The licence jobs as App runs them: the seller's LicenseCli (linked in from the desktop part),
 * activation requests, activation against the program's own public key (which nobody here can
 * sign for, so it must fail), verification with a key pair a test makes, and the trial's input
 * window. Everything is written under a temporary folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FortuneKit.Licensing;
using NumerologyPro.Desktop;

namespace NumerologyPro.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>The machine description App passes for --license-request.</summary>
    private static readonly string AppMachine = Environment.MachineName + "|" + Environment.UserName;

    private readonly string _dir = Directory.CreateTempSubdirectory("np-licence-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void KeygenWritesPemPairIntoNewFolderAndPrintsPublicKey()
    {
        var keys = Path.Combine(_dir, "keys", "new");
        var output = Capture(() => LicenseCli.GenerateKeys(keys));

        var publicPem = File.ReadAllText(Path.Combine(keys, "license-public-key.pem"));
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(keys, "license-private-key.pem")));
        Assert.Equal(256, key.KeySize);
        Assert.Equal(publicPem, key.ExportSubjectPublicKeyInfoPem());
        Assert.Contains(publicPem.Trim(), output);
    }

    [Fact]
    public void IssueTurnsRequestCodeIntoSignedTokenPrintedAndWritten()
    {
        var (privatePath, publicPem) = Keygen();
        var request = new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", AppMachine);
        var outPath = Path.Combine(_dir, "token.txt");

        var output = Capture(() => LicenseCli.IssueToken(privatePath, " " + request.RequestCode + "\n", "purchase", outPath));

        var token = File.ReadAllText(outPath);
        Assert.Contains(token, output);
        var claims = Payload(token);
        Assert.Equal("PRO-LICENSE", claims.GetProperty("licenseKey").GetString());
        Assert.Equal(new[] { request.MachineHash }, claims.GetProperty("machineHashes").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("purchase", claims.GetProperty("reason").GetString());
        Assert.True(new LicenseService().Verify(token, publicPem).IsValid);
    }

    [Fact]
    public void IssueWithMissingKeyOrEmptyRequestReportsAndWritesNothing()
    {
        var (privatePath, _) = Keygen();
        var request = new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", AppMachine).RequestCode;
        var outPath = Path.Combine(_dir, "token.txt");

        var missingKey = Capture(() => LicenseCli.IssueToken(Path.Combine(_dir, "none.pem"), request, "purchase", outPath));
        var emptyRequest = Capture(() => LicenseCli.IssueToken(privatePath, "  ", "purchase", outPath));

        Assert.Contains("エラー: --key", missingKey);
        Assert.Contains("エラー: --request", emptyRequest);
        Assert.False(File.Exists(outPath));
    }

    [Fact]
    public void BatchWritesTsvOfSerialsEachWithItsOwnTokenAndRefusesZero()
    {
        var (privatePath, publicPem) = Keygen();
        var tsv = Path.Combine(_dir, "batch.tsv");

        Capture(() => LicenseCli.GenerateBatch(privatePath, 3, tsv, "TST"));
        var zero = Capture(() => LicenseCli.GenerateBatch(privatePath, 0, Path.Combine(_dir, "zero.tsv"), "TST"));

        var lines = File.ReadAllLines(tsv);
        Assert.Equal("serial\tlicense_key", lines[0]);
        var rows = lines.Skip(1).Select(l => l.Split('\t')).ToList();
        Assert.Equal(new[] { "TST-00001", "TST-00002", "TST-00003" }, rows.Select(r => r[0]));
        Assert.Equal(3, rows.Select(r => r[1]).Distinct().Count());
        foreach (var row in rows)
        {
            var result = new LicenseService().Verify(row[1], publicPem);
            Assert.True(result.IsValid);
            Assert.Equal(row[0], result.Claims!.LicenseKey);
            Assert.Empty(result.Claims.MachineHashes);
        }

        Assert.Contains("エラー: --count", zero);
        Assert.False(File.Exists(Path.Combine(_dir, "zero.tsv")));
    }

    [Fact]
    public void RequestWritesCodeForThisMachine()
    {
        // As App's --license-request FILE does.
        var path = Path.Combine(_dir, "request.txt");
        File.WriteAllText(path, new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", AppMachine).RequestCode);

        var json = JsonDocument.Parse(FromBase64Url(File.ReadAllText(path))).RootElement;
        Assert.Equal("PRO-LICENSE", json.GetProperty("licenseKey").GetString());
        Assert.Equal(LicenseService.ComputeMachineHash(AppMachine), json.GetProperty("machineHash").GetString());
        // SHA-256 of "abc" (FIPS 180-2 test vector).
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", LicenseService.ComputeMachineHash("abc"));
    }

    [Fact]
    public void ProgramRefusesSellersOwnTokenAndTextThatIsNoToken()
    {
        var (privatePath, _) = Keygen();
        var request = new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", AppMachine).RequestCode;
        var tokenFile = Path.Combine(_dir, "token.txt");
        Capture(() => LicenseCli.IssueToken(privatePath, request, "purchase", tokenFile));
        var tokenPath = Path.Combine(_dir, "state", "license-premium.token");
        var manager = new LicenseManager(new LicenseService(), NumerologyAppPlatform.LicensePublicKeyPem, tokenPath);

        var sellers = new ActivateLicenseUseCase(manager).Execute(File.ReadAllText(tokenFile).Trim());
        var garbage = new ActivateLicenseUseCase(manager).Execute("NUM-00001");

        Assert.False(sellers.IsActivated);
        Assert.StartsWith("FAILED: 認証キーの署名を検証できません", $"FAILED: {sellers.Detail}");
        Assert.False(garbage.IsActivated);
        Assert.Contains("形式", garbage.Detail);
        Assert.False(File.Exists(tokenPath));
        Assert.False(new GetLicenseStatusUseCase(manager).Execute().IsActivated);
    }

    [Fact]
    public void TestKeyPairTokenVerifiesOnlyForThisMachineAndUnaltered()
    {
        // This key pair lives only in this test; the program never sees its public key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var service = new LicenseService();
        var tokenPath = Path.Combine(_dir, "state", "license.token");
        var manager = new LicenseManager(service, key.ExportSubjectPublicKeyInfoPem(), tokenPath);
        var thisMachine = new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", AppMachine).MachineHash;
        var good = service.IssueToken("PRO-LICENSE", [thisMachine], key, "test").Compact;
        var otherPc = service.IssueToken("PRO-LICENSE", [LicenseService.ComputeMachineHash("OTHER-PC|someone")], key, "test").Compact;
        var altered = ToBase64Url(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(FromBase64Url(good.Split('.')[0]))
            .Replace("PRO-LICENSE", "PRO-LICENSF"))) + "." + good.Split('.')[1];

        Assert.Contains("このPC用", manager.Activate(otherPc).Detail);
        Assert.Contains("署名", manager.Activate(altered).Detail);
        Assert.False(File.Exists(tokenPath));
        var accepted = manager.Activate(good);
        Assert.True(accepted.IsActivated, accepted.Detail);
        Assert.Equal(good, File.ReadAllText(tokenPath));
        Assert.True(new LicenseManager(service, key.ExportSubjectPublicKeyInfoPem(), tokenPath).GetStatus().IsActivated);
    }

    [Fact]
    public void TrialWindowAcceptsDatesInsideAndRefusesOthers()
    {
        Assert.True(TrialInputPolicy.IsAllowed(new DateOnly(1985, 1, 1)));
        Assert.True(TrialInputPolicy.IsAllowed(TrialInputPolicy.DefaultDate));
        Assert.False(TrialInputPolicy.IsAllowed(new DateOnly(1984, 12, 31)));
        Assert.False(TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowEnd.AddDays(1)));
        Assert.Contains("1985/01/01〜1985/12/31", TrialInputPolicy.OutOfRangeMessage);
    }

    private (string PrivatePath, string PublicPem) Keygen()
    {
        var dir = Path.Combine(_dir, "keys");
        Capture(() => LicenseCli.GenerateKeys(dir));
        return (Path.Combine(dir, "license-private-key.pem"), File.ReadAllText(Path.Combine(dir, "license-public-key.pem")));
    }

    private static JsonElement Payload(string compact) => JsonDocument.Parse(FromBase64Url(compact.Split('.')[0])).RootElement;

    private static string ToBase64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var padded = text.Trim().Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }

    private static string Capture(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }

        return writer.ToString();
    }
}
