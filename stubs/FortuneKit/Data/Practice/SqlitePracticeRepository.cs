/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): appointments in the product's
 * SQLite database, the table created on first use, every value a parameter. The time is kept as
 * UTC round-trip text (which sorts in time order) and handed back in local time.
 */
using FortuneKit.Application.Practice;
using FortuneKit.Data.Sqlite;
using Microsoft.Data.Sqlite;
using static FortuneKit.Data.Sqlite.SqliteCommandExtensions;

namespace FortuneKit.Data.Practice;

public interface IPracticeRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task AddAppointmentAsync(AppointmentDto appointment, CancellationToken cancellationToken = default);

    /// <summary>At most <paramref name="limit"/> appointments, latest date first.</summary>
    Task<IReadOnlyList<AppointmentDto>> ListAppointmentsAsync(int limit, CancellationToken cancellationToken = default);
}

public sealed class SqlitePracticeRepository(ISqliteConnectionFactory connections) : IPracticeRepository
{
    private bool _ready;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
    }

    public async Task AddAppointmentAsync(AppointmentDto appointment, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await connection.Command(
            """
            INSERT INTO appointments (id, customer_name, scheduled_at, fee, theme, status, notes)
            VALUES ($id, $name, $at, $fee, $theme, $status, $notes)
            """,
            ("$id", appointment.AppointmentId), ("$name", appointment.CustomerName), ("$at", Stamp(appointment.ScheduledAt)),
            ("$fee", appointment.Fee), ("$theme", appointment.Theme), ("$status", appointment.Status), ("$notes", appointment.Notes))
            .ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AppointmentDto>> ListAppointmentsAsync(int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var reader = await connection.Command(
            "SELECT id, customer_name, scheduled_at, fee, theme, status, notes FROM appointments ORDER BY scheduled_at DESC, rowid DESC LIMIT $limit",
            ("$limit", limit)).ExecuteReaderAsync(cancellationToken);
        var list = new List<AppointmentDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new AppointmentDto(reader.GetString(0), reader.GetString(1), ParseStamp(reader.GetString(2)).ToLocalTime(),
                reader.GetInt32(3), reader.GetString(4), reader.GetString(5), reader.GetString(6)));
        }

        return list;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = await connections.OpenAsync(cancellationToken);
        if (!_ready)
        {
            await connection.Command(
                """
                CREATE TABLE IF NOT EXISTS appointments (
                    id TEXT PRIMARY KEY, customer_name TEXT NOT NULL, scheduled_at TEXT NOT NULL, fee INTEGER NOT NULL,
                    theme TEXT NOT NULL, status TEXT NOT NULL, notes TEXT NOT NULL)
                """).ExecuteNonQueryAsync(cancellationToken);
            _ready = true;
        }

        return connection;
    }
}
