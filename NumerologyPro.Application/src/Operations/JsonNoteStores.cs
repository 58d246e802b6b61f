/*
 * The per-customer note stores, each one JSON file whose path App passes in: the customer card's
 * free note (one text per customer id; saving an empty text deletes it) and the live cockpit's
 * dated note history (entries appended, updated and deleted by entry id). A missing file reads as
 * empty; a damaged one is an error rather than an empty store, so that the next save never
 * overwrites notes it could not read. Files are written whole through a temporary file beside
 * them.
 */
using System.Text.Json;

namespace NumerologyPro.Application.Operations;

/// <summary>顧客カルテのメモ（顧客ごとに1つのテキスト）。</summary>
public interface ICustomerNoteStore
{
    /// <summary>The saved note, or "" when there is none.</summary>
    string Load(string customerId);

    /// <summary>Replaces the note; a blank text deletes it.</summary>
    void Save(string customerId, string note);
}

/// <summary>ライブ鑑定コックピットの鑑定メモ1件。ElapsedSeconds は保存時の面談タイマー。</summary>
public sealed record CockpitNoteEntry(DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string EntryId);

/// <summary>履歴一覧の1行（エントリーの値と表示文）。</summary>
public sealed record CockpitNoteListItem(string EntryId, DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string DisplayText);

/// <summary>顧客ごとの鑑定メモ履歴。</summary>
public interface ICockpitNoteStore
{
    /// <summary>The customer's entries in the order they were appended.</summary>
    IReadOnlyList<CockpitNoteEntry> Load(string customerId);

    void Append(string customerId, CockpitNoteEntry entry);

    /// <exception cref="KeyNotFoundException">No entry of the customer has entry.EntryId.</exception>
    void Update(string customerId, CockpitNoteEntry entry);

    /// <summary>Removes the entry; an unknown id changes nothing.</summary>
    void Delete(string customerId, string entryId);
}

public sealed class JsonCustomerNoteStore(string path) : ICustomerNoteStore
{
    public string Load(string customerId) =>
        JsonFile.Read<Dictionary<string, string>>(path).GetValueOrDefault(customerId) ?? "";

    public void Save(string customerId, string note)
    {
        var all = JsonFile.Read<Dictionary<string, string>>(path);
        if (string.IsNullOrWhiteSpace(note)) all.Remove(customerId);
        else all[customerId] = note;
        JsonFile.Write(path, all);
    }
}

public sealed class JsonCockpitNoteStore(string path) : ICockpitNoteStore
{
    public IReadOnlyList<CockpitNoteEntry> Load(string customerId) =>
        JsonFile.Read<Dictionary<string, List<CockpitNoteEntry>>>(path).GetValueOrDefault(customerId) ?? [];

    public void Append(string customerId, CockpitNoteEntry entry) => Change(customerId, list => list.Add(entry));

    public void Update(string customerId, CockpitNoteEntry entry) => Change(customerId, list =>
    {
        var i = list.FindIndex(e => e.EntryId == entry.EntryId);
        if (i < 0) throw new KeyNotFoundException($"鑑定メモが見つかりません: {entry.EntryId}");
        list[i] = entry;
    });

    public void Delete(string customerId, string entryId) => Change(customerId, list => list.RemoveAll(e => e.EntryId == entryId));

    private void Change(string customerId, Action<List<CockpitNoteEntry>> change)
    {
        var all = JsonFile.Read<Dictionary<string, List<CockpitNoteEntry>>>(path);
        var list = all.GetValueOrDefault(customerId) ?? [];
        change(list);
        if (list.Count == 0) all.Remove(customerId);
        else all[customerId] = list;
        JsonFile.Write(path, all);
    }
}

/// <summary>Whole-file JSON reads and writes shared by the stores of this folder.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>A new T for a missing or empty file; a damaged file throws JsonException.</summary>
    public static T Read<T>(string path) where T : new()
    {
        if (!File.Exists(path)) return new T();
        var text = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(text) ? new T() : JsonSerializer.Deserialize<T>(text, Options) ?? new T();
    }

    public static void Write<T>(string path, T value)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, full, overwrite: true);
    }
}
