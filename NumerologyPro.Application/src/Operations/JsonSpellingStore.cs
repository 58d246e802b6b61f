/*
 * Keeps one SpellingRecord per customer id in a single JSON file. Load and Save both go through
 * ReadAll, which turns the whole file into a dictionary. Save then writes the entire dictionary
 * back after replacing one entry, and writes nothing when the file cannot be read. Nothing is
 * cached between calls, so every call rereads the file.
 */
using System.IO;
using System.Text.Json;

namespace NumerologyPro.Application.Operations;

/// <summary>任意の候補（Roman 等）のつづりを保存するレコード。</summary>
public sealed record SpellingRecord(string RomanSpelling, string AltSpelling);

public interface ISpellingStore
{
    SpellingRecord? Load(string customerId);
    void Save(string customerId, SpellingRecord record);
}

/// <summary>お客様ごとのつづりを 1 つの JSON ファイルに保存するストア。保存先の path はコンストラクタで渡す。</summary>
public sealed class JsonSpellingStore : ISpellingStore
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read;
    /// WriteIndented only changes how the saved text looks.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public JsonSpellingStore(string path)
    {
        _path = path;
    }

    public SpellingRecord? Load(string customerId)
    {
        // A customer id that is not in the file, or a file that does not exist yet, gives null.
        return ReadAll().GetValueOrDefault(customerId);
    }

    public void Save(string customerId, SpellingRecord record)
    {
        Dictionary<string, SpellingRecord> all = ReadAll(forSave: true);
        // The indexer replaces any existing record for the same id, where Add would throw on a
        // duplicate key.
        all[customerId] = record;
        // For a bare file name, GetDirectoryName gives an empty result, so no folder is created
        // and the file is written relative to the current directory.
        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(_path, JsonSerializer.Serialize(all, Options));
    }

    private Dictionary<string, SpellingRecord> ReadAll(bool forSave = false)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new Dictionary<string, SpellingRecord>();
            }
            string text = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<Dictionary<string, SpellingRecord>>(text, Options) ?? new Dictionary<string, SpellingRecord>();
        }
        catch when (!forSave)
        {
            // 読み込みでは破損ファイルを空として扱う（保存では上書きせず例外を返す）。
            return new Dictionary<string, SpellingRecord>();
        }
    }
}
