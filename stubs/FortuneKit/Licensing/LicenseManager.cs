/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the program's licence state. A
 * token counts only when its signature verifies against the public key PEM this manager was built
 * with and, when it names machine hashes, one of them is this PC's. An accepted token is stored at
 * the token path and re-checked the same way at every start; anything else leaves the trial.
 */
namespace FortuneKit.Licensing;

/// <summary>Whether the product is activated, with a sentence for the user.</summary>
public sealed record LicenseStatus(bool IsActivated, string Detail);

public interface ILicenseManager
{
    /// <summary>The state at start: the stored token re-verified, or the trial when there is none.</summary>
    LicenseStatus GetStatus();

    /// <summary>Verifies a compact token and stores it only when it is accepted.</summary>
    LicenseStatus Activate(string compactToken);
}

public sealed class LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath) : ILicenseManager
{
    /// <summary>This PC as activation requests describe it: "PC名|ユーザー名".</summary>
    public static string CurrentMachine => Environment.MachineName + "|" + Environment.UserName;

    public LicenseStatus GetStatus() =>
        File.Exists(tokenPath) ? Check(File.ReadAllText(tokenPath)) : new(false, "ライセンス未認証（体験版）です。");

    public LicenseStatus Activate(string compactToken)
    {
        var status = Check(compactToken);
        if (status.IsActivated)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(tokenPath))!);
            File.WriteAllText(tokenPath, compactToken.Trim());
        }

        return status;
    }

    private LicenseStatus Check(string compactToken)
    {
        var result = service.Verify(compactToken, publicKeyPem);
        if (!result.IsValid)
        {
            return new(false, result.Reason);
        }

        var claims = result.Claims!;
        var machineHash = LicenseService.ComputeMachineHash(CurrentMachine);
        if (claims.MachineHashes.Count > 0 && !claims.MachineHashes.Contains(machineHash, StringComparer.OrdinalIgnoreCase))
        {
            return new(false, "このPC用に発行された認証キーではありません。");
        }

        return new(true, $"ライセンスキー {claims.LicenseKey}（{claims.IssuedAt.ToLocalTime():yyyy/MM/dd} 発行）で認証済みです。");
    }
}
