/*
 * The five --license-* modes run through App.OnStartup: the seller's key pair, request code, token
 * and batch (LicenseCli), and the customer's request and activation against the program's own public
 * key, which nobody here can sign for, so activation must fail. Everything is written under the
 * harness's temporary folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FortuneKit.Licensing;
using NumerologyPro.Desktop;

namespace NumerologyPro.Tests;

/// <summary>
/// Drives the licensing command-line modes through ShellHarness; tests in the "app" collection do
/// not run in parallel with one another. The first test makes a key pair, checks that the saved PEM
/// files reload as a 256-bit ECDSA key, and decodes both the request code and the issued token's
/// claims. It verifies the token against the new public key, then shows that activation against the
/// program's own key fails and leaves no token file. The second test checks the serials of a batch
/// and the tokens signed for them, then argument errors that write no output.
/// </summary>
[Collection("app")]
public sealed class LicensingTests : IDisposable
{
    /// <summary>The machine description App passes for --license-request.</summary>
    private static readonly string AppMachine = Environment.MachineName + "|" + Environment.UserName;

    private readonly ShellHarness _h = new();

    public void Dispose() => _h.Dispose();

    [Fact]
    public void KeygenRequestAndIssue_MakeATokenThatTheProgramStillRefuses()
    {
        var keys = _h.Out("keys/new");
        // keygen prints the public key, so the console is captured; its exit code is not checked.
        var printed = Capture(() => _h.Run("--license-keygen", keys));
        var publicPem = File.ReadAllText(Path.Combine(keys, "license-public-key.pem"));
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(keys, "license-private-key.pem")));
        // Exporting the public half of the loaded private key must give back the saved public PEM
        // exactly, which shows the two files belong to one pair.
        Assert.Equal((256, publicPem), (key.KeySize, key.ExportSubjectPublicKeyInfoPem()));
        Assert.Contains(publicPem.Trim(), printed);

        Assert.Equal(0, _h.Run("--license-request", _h.Out("request.txt")).Code);
        var request = File.ReadAllText(_h.Out("request.txt"));
        // The request code is base64url-encoded JSON, and FromBase64Url restores the padding
        // before it is parsed.
        var asked = JsonDocument.Parse(FromBase64Url(request)).RootElement;
        Assert.Equal(("PRO-LICENSE", LicenseService.ComputeMachineHash(AppMachine)), (asked.GetProperty("licenseKey").GetString(), asked.GetProperty("machineHash").GetString()));

        // The request is passed with a leading space and a trailing newline, so issue must trim it
        // before decoding.
        printed = Capture(() => _h.Run("--license-issue", "--key", Path.Combine(keys, "license-private-key.pem"), "--request", " " + request + "\n", "--out", _h.Out("token.txt")));
        var token = File.ReadAllText(_h.Out("token.txt"));
        Assert.Contains(token, printed);
        // The token's first dot-separated segment holds base64url JSON claims. Issue binds exactly
        // the one machine hash from the request and sets the reason to purchase.
        var claims = JsonDocument.Parse(FromBase64Url(token.Split('.')[0])).RootElement;
        Assert.Equal(("PRO-LICENSE", "purchase"), (claims.GetProperty("licenseKey").GetString(), claims.GetProperty("reason").GetString()));
        Assert.Equal([LicenseService.ComputeMachineHash(AppMachine)], claims.GetProperty("machineHashes").EnumerateArray().Select(e => e.GetString()));
        Assert.True(new LicenseService().Verify(token, publicPem).IsValid);

        // The program holds another public key: the seller's own token and text that is no token are refused.
        Assert.Equal(1, _h.Run("--license-activate", token.Trim(), "--out", _h.Out("activate.txt")).Code);
        Assert.StartsWith("FAILED: 認証キーの署名を検証できません", File.ReadAllText(_h.Out("activate.txt")));
        // Text that does not have a token's shape fails with a message about its format.
        Assert.Equal(1, _h.Run("--license-activate", "NUM-00001", "--out", _h.Out("garbage.txt")).Code);
        Assert.Contains("形式", File.ReadAllText(_h.Out("garbage.txt")));
        Assert.False(File.Exists(NumerologyAppPlatform.LicenseTokenPath));
    }

    [Fact]
    public void Batch_SignsEachSerial_AndBadArgumentsAreReportedWithoutOutput()
    {
        var keys = _h.Out("keys");
        Capture(() => _h.Run("--license-keygen", keys));
        var privatePath = Path.Combine(keys, "license-private-key.pem");

        // The exit code is not checked. The file is a TSV with a header row, then one serial and
        // its token on each row.
        Capture(() => _h.Run("--license-batch", "--key", privatePath, "--count", "3", "--out", _h.Out("batch.tsv"), "--prefix", "TST"));
        var lines = File.ReadAllLines(_h.Out("batch.tsv"));
        Assert.Equal("serial\tlicense_key", lines[0]);
        var rows = lines.Skip(1).Select(l => l.Split('\t')).ToList();
        Assert.Equal(["TST-00001", "TST-00002", "TST-00003"], rows.Select(r => r[0]));
        foreach (var row in rows)
        {
            var result = new LicenseService().Verify(row[1], File.ReadAllText(Path.Combine(keys, "license-public-key.pem")));
            // Each batch token carries its serial as the licence key and binds no machine hash, so
            // it must verify with an empty hash list.
            Assert.Equal((true, row[0], 0), (result.IsValid, result.Claims!.LicenseKey, result.Claims.MachineHashes.Count));
        }

        Assert.Contains("エラー: --count", Capture(() => _h.Run("--license-batch", "--key", privatePath, "--count", "0", "--out", _h.Out("zero.tsv"))));
        Assert.Contains("エラー: --key", Capture(() => _h.Run("--license-issue", "--key", _h.Out("none.pem"), "--request", "CODE", "--out", _h.Out("token.txt"))));
        Assert.Contains("エラー: --request", Capture(() => _h.Run("--license-issue", "--key", privatePath, "--request", "  ", "--out", _h.Out("token.txt"))));
        // None of the failed runs writes its output file; token.txt is checked once, although two
        // runs named it.
        Assert.False(File.Exists(_h.Out("zero.tsv")) || File.Exists(_h.Out("token.txt")));
    }

    private static byte[] FromBase64Url(string text)
    {
        // Base64url uses - and _ in place of + and /, and may drop the padding.
        var padded = text.Trim().Replace('-', '+').Replace('_', '/');
        // This pads to a multiple of four: a length of 10 gives (4 - 2) % 4 = 2 equals signs, and
        // a length of 12 gives (4 - 0) % 4 = 0.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }

    private static string Capture(Action action)
    {
        // Console output goes to a StringWriter while the action runs. The finally block restores
        // the previous writer even if the action throws, so later tests still print to the real
        // console.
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
