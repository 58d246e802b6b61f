/*
 * Holds the desktop build's fixed settings: the license public key, texts for the AI polisher,
 * file locations under the user's local application data folder, and the option records passed to
 * the SQLite, local AI and backup components. CreateDataOptions is the only member that reads the
 * environment when called, so the database location and key can change without touching the other
 * paths.
 */
using FortuneKit.Data.Sqlite;
using FortuneKit.LocalAi;
using FortuneKit.Security;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NumerologyPro.Desktop;

/// <summary>デスクトップ版のサーフェス固有設定。</summary>
internal static class NumerologyAppPlatform
{
    public const string AppDataFolderName = "NumerologyPro";
    /// <summary>
    /// A SubjectPublicKeyInfo PEM of the kind GenerateKeys writes; replacing the signing key pair
    /// means replacing this text.
    /// </summary>
    public const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJWd+50qFHlvAbROVkB4qI2w9rORc\nixdnb4+p9csq/cIDrD22VHT0SbT1ExeoGHss6CsCFkmI1Nnjf26iMaq3xQ==\n-----END PUBLIC KEY-----\n";
    /// <summary>
    /// System prompt for the local AI polisher: it tells the model to keep meaning, numbers,
    /// technical terms and 【...】 headings unchanged and to return only the body text.
    /// </summary>
    public const string PolisherSystemPrompt = "あなたは数秘術の鑑定文を整える日本語の編集者です。渡された鑑定文を、意味・事実・占いの判断を一切変えずに、より自然で読みやすい敬体の日本語へ整えてください。ライフパス・ディスティニー・ソウル・パーソナリティ・マスターナンバー・カルミックデット・ピナクルなどの占い専門用語は意味を解釈し直さず、そのままの表記で残すこと。数字（11・22・33や32/5のような表記）は決して変更しないこと。新しい主張・断定・運勢の予言・誇張は決して追加しないこと。同じ内容を繰り返さないこと。セクション見出し【...】と文章の構成はそのまま保つこと。出力は整えた鑑定文の本文のみとし、説明や前置き・箇条書き化は行わないこと。";
    public const string OfflinePolisherTrailer = "本鑑定は数秘術上の傾向整理としてお読みください。";
    public const string ChatUnavailableGuidance = "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、占いの用語は「流派・マスタ」→「用語辞典」をご覧ください。";

    /// <summary>
    /// The state files below sit directly in this folder, and only the database location can be
    /// overridden.
    /// </summary>
    public static string LocalAppDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataFolderName);
    public static string LicenseTokenPath => Path.Combine(LocalAppDataRoot, "license-premium.token");
    public static string AppStatePath => Path.Combine(LocalAppDataRoot, "app-state.json");
    public static string PractitionerProfilePath => Path.Combine(LocalAppDataRoot, "practitioner-profile.json");
    public static string SpellingStorePath => Path.Combine(LocalAppDataRoot, "spellings.json");
    public static string CustomerNoteStorePath => Path.Combine(LocalAppDataRoot, "customer-notes.json");
    public static string ReportLayoutPath => Path.Combine(LocalAppDataRoot, "report-layout.json");
    public static string CockpitNoteStorePath => Path.Combine(LocalAppDataRoot, "cockpit-notes.json");
    public static string MailTemplateStorePath => Path.Combine(LocalAppDataRoot, "mail-templates.json");

    public static SqliteDataOptions CreateDataOptions()
    {
        var dataDirectoryOverride = Environment.GetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR");
        // An override is used as given after trimming, e.g. D:\np gives D:\np\numerology-pro.db,
        // with no Data subfolder.
        var dataDirectory = string.IsNullOrWhiteSpace(dataDirectoryOverride) ? Path.Combine(LocalAppDataRoot, "Data") : dataDirectoryOverride.Trim();
        var databasePath = Path.Combine(dataDirectory, "numerology-pro.db");
        var key = Environment.GetEnvironmentVariable("NUMEROLOGY_PRO_DB_KEY");
        // Without NUMEROLOGY_PRO_DB_KEY the key is a random one kept in database.key under
        // LocalAppDataRoot, so the database file alone cannot be opened elsewhere.
        var databaseKey = string.IsNullOrWhiteSpace(key) ? LoadOrCreateLocalKey(databasePath) : key.Trim();
        return new SqliteDataOptions(databasePath, databaseKey);
    }

    private static string LoadOrCreateLocalKey(string databasePath)
    {
        var keyPath = Path.Combine(LocalAppDataRoot, "database.key");
        if (File.Exists(keyPath))
        {
            return File.ReadAllText(keyPath).Trim();
        }

        // A database made before database.key existed was keyed by DeriveLocalDevelopmentKey, so
        // it and its backups keep that key; so does a new one when the key file cannot be written.
        if (File.Exists(databasePath))
        {
            return DeriveLocalDevelopmentKey();
        }

        var created = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        try
        {
            Directory.CreateDirectory(LocalAppDataRoot);
            File.WriteAllText(keyPath, created);
            return created;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DeriveLocalDevelopmentKey();
        }
    }

    private static string DeriveLocalDevelopmentKey()
    {
        // Hashes "user|machine|NumerologyPro" with SHA-256 and returns 64 uppercase hex
        // characters.
        var source = Environment.UserName + "|" + Environment.MachineName + "|NumerologyPro";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    /// <summary>
    /// The model file name, download location, SHA-256 and byte size describe one file, so they
    /// must change together.
    /// </summary>
    public static LocalAiOptions LocalAi { get; } = new(
        ProductName: "NumerologyPro",
        DisableEnvironmentVariable: "NUMEROLOGY_PRO_DISABLE_LLM",
        ModelPathEnvironmentVariable: "NUMEROLOGY_PRO_LLM_MODEL",
        ModelFileName: "qwen2.5-1.5b-instruct-q4_k_m.gguf",
        ModelUrl: "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf",
        ModelSha256: "6a1a2eb6d15622bf3c96857206351ba97e1af16c30d7a74ee38970e434e9407e",
        ModelFileBytes: 1_117_320_736L,
        ModelBasePathOverride: null);

    public static BackupFormatOptions BackupFormat { get; } = new(
        MagicPrefix: "NUMEROLOGY_BACKUP_V1",
        ProtectionEntropy: "NumerologyProBackup",
        KeyWrapContext: "numerology-pro");
}
