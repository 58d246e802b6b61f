namespace NumerologyPro.Application.Licensing;

/// <summary>
/// ライセンス検証に使う公開鍵を保持する。
/// </summary>
public static class NumerologyLicensing
{
    /// <summary>
    /// 製品マスタ公開鍵（PEM・ECDSA P-256）。
    /// プレースホルダのままだと HasRealPublicKey=false になる。
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJWd+50qFHlvAbROVkB4qI2w9rORc\nixdnb4+p9csq/cIDrD22VHT0SbT1ExeoGHss6CsCFkmI1Nnjf26iMaq3xQ==\n-----END PUBLIC KEY-----\n";

    /// <summary>本物の公開鍵が差し込まれているか（プレースホルダでないか）。</summary>
    public static bool HasRealPublicKey => !PublicKeyPem.Contains("PLACEHOLDER_PUBLIC_KEY", StringComparison.Ordinal);
}
