/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): encrypted backups of the product's
 * database. Windows' DPAPI is not on every machine, so a backup file is the options' magic prefix
 * (ASCII), then a 16-byte salt, a 12-byte nonce, a 16-byte tag and the database file sealed with
 * AES-256-GCM under a key derived by HKDF-SHA256 from ProtectionEntropy (salt: the file's salt,
 * info: KeyWrapContext); the prefix is authenticated with it. Restore checks prefix and tag before
 * the database file is replaced.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Security;

/// <summary>The product's backup format: the file's opening text and the key derivation inputs.</summary>
public sealed record BackupFormatOptions(string MagicPrefix, string ProtectionEntropy, string KeyWrapContext);

public interface IApplicationBackupService
{
    /// <summary>Writes a new backup file into the folder (created when missing) and returns its path.</summary>
    string CreateBackup(string destinationDirectory);

    /// <summary>Puts the database held in the backup file back in place of the current one.</summary>
    /// <exception cref="InvalidDataException">The file is not a backup of this format, or it was altered.</exception>
    void RestoreBackup(string backupFilePath);
}

public sealed class EncryptedBackupService(string databasePath, BackupFormatOptions options) : IApplicationBackupService
{
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16;

    public string CreateBackup(string destinationDirectory)
    {
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("バックアップするデータベースがまだありません。", databasePath);
        }

        byte[] plain;
        using (var stream = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            plain = copy.ToArray();
        }

        var magic = Encoding.ASCII.GetBytes(options.MagicPrefix);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(salt), TagSize))
        {
            aes.Encrypt(nonce, plain, cipher, tag, magic);
        }

        Directory.CreateDirectory(destinationDirectory);
        var path = Path.Combine(destinationDirectory, $"backup-{DateTime.Now:yyyyMMdd-HHmmss}.bak");
        File.WriteAllBytes(path, [.. magic, .. salt, .. nonce, .. tag, .. cipher]);
        return path;
    }

    public void RestoreBackup(string backupFilePath)
    {
        var data = File.ReadAllBytes(backupFilePath);
        var magic = Encoding.ASCII.GetBytes(options.MagicPrefix);
        var header = magic.Length + SaltSize + NonceSize + TagSize;
        if (data.Length < header || !data.AsSpan().StartsWith(magic))
        {
            throw new InvalidDataException("バックアップファイルではありません（形式が違います）: " + backupFilePath);
        }

        var salt = data.AsSpan(magic.Length, SaltSize);
        var plain = new byte[data.Length - header];
        try
        {
            using var aes = new AesGcm(DeriveKey(salt.ToArray()), TagSize);
            aes.Decrypt(data.AsSpan(magic.Length + SaltSize, NonceSize), data.AsSpan(header), data.AsSpan(magic.Length + SaltSize + NonceSize, TagSize), plain, magic);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidDataException("バックアップファイルが壊れているか、この製品のものではありません: " + backupFilePath);
        }

        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        var temp = databasePath + ".restoring";
        File.WriteAllBytes(temp, plain);
        File.Move(temp, databasePath, overwrite: true);
    }

    private byte[] DeriveKey(byte[] salt) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(options.ProtectionEntropy), 32, salt, Encoding.UTF8.GetBytes(options.KeyWrapContext));
}

public sealed class CreateBackupUseCase(IApplicationBackupService backup)
{
    /// <summary>Backs the database up into the folder and returns the new file's path.</summary>
    public string Execute(string destinationDirectory) => backup.CreateBackup(destinationDirectory);
}

public sealed class RestoreBackupUseCase(IApplicationBackupService backup)
{
    public void Execute(string backupFilePath) => backup.RestoreBackup(backupFilePath);
}
