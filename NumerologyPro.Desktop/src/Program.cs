/*
 * Each seller command is a static method that checks its arguments, loads or creates an ECDSA key
 * and calls LicenseService.IssueToken to get the compact token. Bad arguments are reported through
 * Log, and the method then returns without output. Malformed request codes or key files throw out
 * of the method. Every message goes both to the console and to a log file appended in the temp
 * directory.
 */
using FortuneKit.Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NumerologyPro.Desktop;

/// <summary>
/// Offline utility for the seller: generate ECDSA P-256 license signing keys,
/// turn a customer request code into a signed activation key,
/// and generate anonymous bulk license keys for shop sales.
/// </summary>
internal static class LicenseCli
{
    public static void GenerateKeys(string dir)
    {
        // Creates the directory if it is missing; key files already there are overwritten by the
        // writes below, which replaces the whole pair.
        Directory.CreateDirectory(Path.GetFullPath(dir));

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // PKCS#8 PEM, the form IssueToken and GenerateBatch read back through ImportFromPem.
        var priv = ecdsa.ExportPkcs8PrivateKeyPem();
        var pub = ecdsa.ExportSubjectPublicKeyInfoPem();
        var privPath = Path.Combine(dir, "license-private-key.pem");
        var pubPath = Path.Combine(dir, "license-public-key.pem");

        File.WriteAllText(privPath, priv);
        File.WriteAllText(pubPath, pub);

        Log($"秘密鍵を書き出しました（販売者のみ保管・配布禁止）: {privPath}");
        Log($"公開鍵を書き出しました（アプリへ埋め込む）: {pubPath}");
        Log("");
        Log("=== 公開鍵PEM（NumerologyLicensing.PublicKeyPem へ貼り付け）===");
        Log(pub);
    }

    public static void IssueToken(string? privateKeyPath, string requestCode, string reason, string? outPath)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath))
        {
            Log("エラー: --key に秘密鍵PEMのパスを指定してください。");
            return;
        }
        if (string.IsNullOrWhiteSpace(requestCode))
        {
            Log("エラー: --request に顧客の申請コードを指定してください。");
            return;
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath).AsSpan());

        // Trim drops stray whitespace from a pasted code; a missing machine hash arrives as an
        // empty string and is still passed as the only hash.
        var (licenseKey, machineHash) = DecodeRequest(requestCode.Trim());
        var service = new LicenseService();
        var compact = service.IssueToken(licenseKey, [machineHash], ecdsa, reason).Compact;

        if (!string.IsNullOrWhiteSpace(outPath))
        {
            File.WriteAllText(outPath, compact);
            Log($"認証キーを書き出しました: {outPath}");
        }

        Log("=== 認証キー（顧客へ返送）===");
        Log(compact);
        Log("");
        Log($"対象マシンハッシュ: {machineHash} / ライセンスキー: {licenseKey} / 事由: {reason}");
    }

    public static void GenerateBatch(string? privateKeyPath, int count, string? outPath, string prefix)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath))
        {
            Log("エラー: --key に秘密鍵PEMのパスを指定してください。");
            return;
        }
        if (count <= 0 || count > 100000)
        {
            Log("エラー: --count は1〜100000で指定してください。");
            return;
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath).AsSpan());
        var service = new LicenseService();

        var rows = new List<string> { "serial\tlicense_key" };
        for (var i = 1; i <= count; i++)
        {
            // Serials count up from 1, e.g. prefix ABC and i = 7 give ABC-00007; D5 pads to five
            // digits, so i = 100000 gives six.
            var licenseKey = $"{prefix}-{i:D5}";
            // Unlike IssueToken, which passes one machine hash, every batch token is issued with
            // an empty hash list and its own signature.
            var compact = service.IssueToken(licenseKey, Array.Empty<string>(), ecdsa, "batch").Compact;
            rows.Add(licenseKey + "\t" + compact);
        }

        // Without an output path the TSV goes to the temp directory with a local-time stamp, so
        // runs started in different seconds don't overwrite each other.
        var target = string.IsNullOrWhiteSpace(outPath)
            ? Path.Combine(Path.GetTempPath(), $"license-keys-{DateTime.Now:yyyyMMdd_HHmmss}.tsv")
            : outPath;
        File.WriteAllText(target, string.Join(Environment.NewLine, rows) + Environment.NewLine);

        Log($"汎用ライセンスキーを {count} 個生成しました（PC非固定・完全オフラインで認証可）。");
        Log($"書き出し先（TSV: 1列目=管理用シリアル, 2列目=お客様へ渡すキー）: {target}");
        Log("購入ごとに 2列目のキーを1個ずつコピーしてお渡しください。");
    }

    private static (string LicenseKey, string MachineHash) DecodeRequest(string requestCode)
    {
        // The request code is Base64url text of a JSON object; invalid Base64 or JSON throws here
        // and is not caught.
        var json = Encoding.UTF8.GetString(FromBase64Url(requestCode));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var licenseKey = GetProp(root, "licenseKey", "LicenseKey");
        var machineHash = GetProp(root, "machineHash", "MachineHash");
        return (licenseKey, machineHash);
    }

    /// <summary>
    /// Tries each spelling in order, so the camelCase name wins over the PascalCase one; a missing
    /// or non-string property gives an empty string.
    /// </summary>
    private static string GetProp(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? "";
            }
        }

        return "";
    }

    private static byte[] FromBase64Url(string value)
    {
        // Maps the URL-safe characters back and pads to a multiple of four: a 10-character code
        // gets two '=' to reach 12, and a 12-character one gets none.
        var padded = value.Replace('-', '+').Replace('_', '/');
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

    private static void Log(string message)
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "numerology-license-cli.log"), message + Environment.NewLine);
        Console.WriteLine(message);
    }
}
