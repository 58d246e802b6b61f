/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): where the product's SQLite
 * database lives and how connections to it are opened. The kit is built on Microsoft.Data.Sqlite
 * with the SQLite3 Multiple Ciphers bundle (SQLite3MC.PCLRaw.bundle, natives for x86/x64/Arm), so
 * the database key is passed as the connection's Password and the file on disk is encrypted.
 * Pooling is off so that no handle keeps the file open once a connection is disposed (restore
 * replaces the file).
 */
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Sqlite;

/// <summary>The database file and its encryption key (an empty key leaves the file plain).</summary>
public sealed record SqliteDataOptions(string DatabasePath, string DatabaseKey);

public interface ISqliteConnectionFactory
{
    /// <summary>Opens a connection, creating the folder and the database file when missing.</summary>
    Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default);
}

public sealed class SqliteConnectionFactory(SqliteDataOptions options) : ISqliteConnectionFactory
{
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.GetFullPath(options.DatabasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        if (!string.IsNullOrEmpty(options.DatabaseKey))
        {
            builder.Password = options.DatabaseKey;
        }

        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }
}
