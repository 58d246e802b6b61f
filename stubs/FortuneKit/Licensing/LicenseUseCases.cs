/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the licence use cases the shell
 * and App call. A manual activation request is base64url text of {"licenseKey","machineHash"},
 * the form the seller's LicenseCli decodes; activation and status go through ILicenseManager.
 */
using System.Text.Json;

namespace FortuneKit.Licensing;

/// <summary>A request for the seller: the code to send and what it carries.</summary>
public sealed record ManualActivationRequest(string LicenseKey, string MachineHash, string RequestCode);

public sealed class CreateManualActivationRequestUseCase
{
    /// <param name="machine">This PC's description, e.g. "PC名|ユーザー名"; only its hash is sent.</param>
    public ManualActivationRequest Execute(string licenseKey, string machine)
    {
        var machineHash = LicenseService.ComputeMachineHash(machine);
        var json = JsonSerializer.SerializeToUtf8Bytes(new { licenseKey, machineHash });
        return new(licenseKey, machineHash, LicenseService.ToBase64Url(json));
    }
}

public sealed class ActivateLicenseUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute(string activationCode) => manager.Activate(activationCode);
}

public sealed class GetLicenseStatusUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute() => manager.GetStatus();
}
