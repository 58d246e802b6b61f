/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): licence tokens signed with
 * ECDSA P-256. A token's compact text is base64url(claims JSON) + "." + base64url(signature),
 * the signature being SHA-256/ECDSA over the JSON bytes in IEEE P1363 form. Verification takes a
 * public key PEM; which key the program trusts is the caller's (LicenseManager's) business.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FortuneKit.Licensing;

/// <summary>The signed claims of a licence token. An empty hash list binds the token to no PC.</summary>
public sealed record LicenseClaims(string LicenseKey, IReadOnlyList<string> MachineHashes, DateTimeOffset IssuedAt, string Reason);

/// <summary>An issued token: its claims and the compact text handed to the customer.</summary>
public sealed record LicenseToken(LicenseClaims Claims, string Compact);

/// <summary>Outcome of checking a compact token's signature; Reason says why it failed.</summary>
public sealed record LicenseVerification(bool IsValid, LicenseClaims? Claims, string Reason);

public interface ILicenseService
{
    LicenseToken IssueToken(string licenseKey, IReadOnlyList<string> machineHashes, ECDsa signingKey, string reason);

    LicenseVerification Verify(string compact, string publicKeyPem);
}

public sealed class LicenseService : ILicenseService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>SHA-256 of a machine description ("PC名|ユーザー名"), 64 uppercase hex characters.</summary>
    public static string ComputeMachineHash(string machine) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)));

    public LicenseToken IssueToken(string licenseKey, IReadOnlyList<string> machineHashes, ECDsa signingKey, string reason)
    {
        var claims = new LicenseClaims(licenseKey, machineHashes.ToArray(), DateTimeOffset.UtcNow, reason);
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims, Json);
        var signature = signingKey.SignData(payload, HashAlgorithmName.SHA256);
        return new LicenseToken(claims, ToBase64Url(payload) + "." + ToBase64Url(signature));
    }

    public LicenseVerification Verify(string compact, string publicKeyPem)
    {
        var parts = (compact ?? "").Trim().Split('.');
        byte[] payload, signature;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            return new(false, null, "認証キーの形式が正しくありません。");
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        if (ecdsa.KeySize != 256 || !ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            return new(false, null, "認証キーの署名を検証できません（この製品用に発行されたキーではありません）。");
        }

        try
        {
            var claims = JsonSerializer.Deserialize<LicenseClaims>(payload, Json);
            return claims is { LicenseKey: not null, MachineHashes: not null }
                ? new(true, claims, "署名を確認しました。")
                : new(false, null, "認証キーの内容が不完全です。");
        }
        catch (JsonException)
        {
            return new(false, null, "認証キーの内容を読み取れません。");
        }
    }

    internal static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
