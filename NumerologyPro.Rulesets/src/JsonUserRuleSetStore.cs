/*
 * Persists the single user-defined calculation profile as JSON in a file and reads it back. Load
 * turns a missing, empty or unparsable file into null, so the catalog keeps its defaults. Both
 * Load and Save stamp the USER_DEFINED id and display name onto the profile, so the catalog entry
 * and its profile always agree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Rulesets;

/// <summary>ユーザー定義の流派を JSON に保存する（保存先：%LOCALAPPDATA%\NumerologyPro\user-ruleset.json）。</summary>
public sealed class JsonUserRuleSetStore : IUserRuleSetStore
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading. Enums are written
    /// as their names, so renaming an enum member makes older files fail to parse and fall back to
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public const string RuleSetId = "USER_DEFINED";
    public const string DisplayName = "ユーザー定義";

    private readonly string _path;

    public JsonUserRuleSetStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NumerologyPro", "user-ruleset.json");
    }

    public CalculationProfile? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var p = JsonSerializer.Deserialize<CalculationProfile>(File.ReadAllText(_path), Options);
            if (p is null) return null;
            // 識別子と表示名は必ず USER_DEFINED のものに保つ
            return p with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        }
        catch
        {
            return null; // 壊れた保存値は無視し、カタログの初期値を使用
        }
    }

    public void Save(CalculationProfile profile)
    {
        var p = profile with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        // Save has no catch, so directory or write errors reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(p, Options));
    }
}
