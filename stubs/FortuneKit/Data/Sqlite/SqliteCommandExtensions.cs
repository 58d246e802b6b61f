/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): what the SQLite repositories
 * share: commands whose values all travel as named parameters, and the stored timestamp form.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Sqlite;

internal static class SqliteCommandExtensions
{
    /// <summary>Builds a command; each (name, value) pair becomes a parameter, null as DBNull.</summary>
    public static SqliteCommand Command(this SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>A timestamp as stored: UTC round-trip text, which sorts in time order.</summary>
    public static string Stamp(DateTimeOffset value) => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    public static DateTimeOffset ParseStamp(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
