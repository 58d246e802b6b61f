/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): customers and their reading
 * sessions in the product's SQLite database. The tables are created on first use; every value
 * goes in as a parameter. Dates are stored as invariant text (yyyy-MM-dd, HH:mm:ss, and UTC
 * round-trip timestamps, which sort in time order as text).
 */
using System.Globalization;
using FortuneKit.Application.Customers;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Data.Sqlite;
using static FortuneKit.Data.Sqlite.SqliteCommandExtensions;

namespace FortuneKit.Data.Customers;

public interface ICustomerRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default);

    Task AddAsync(CustomerDto customer, CancellationToken cancellationToken = default);

    /// <summary>Overwrites the editable fields; returns the stored row, or null when the id is unknown.</summary>
    Task<CustomerDto?> UpdateAsync(CustomerDto customer, CancellationToken cancellationToken = default);

    Task DeleteAsync(string customerId, CancellationToken cancellationToken = default);

    Task AddSessionAsync(ReadingSessionDto session, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ReadingSessionDto>> ListSessionsAsync(string customerId, int limit, CancellationToken cancellationToken = default);
}

public sealed class SqliteCustomerRepository(ISqliteConnectionFactory connections) : ICustomerRepository
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS customers (
            id TEXT PRIMARY KEY, display_name TEXT NOT NULL, kana TEXT NOT NULL, birth_date TEXT NOT NULL,
            birth_time TEXT NULL, gender INTEGER NOT NULL, contact TEXT NOT NULL, notes TEXT NOT NULL,
            created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS reading_sessions (
            id TEXT PRIMARY KEY, customer_id TEXT NOT NULL, rule_set_id TEXT NOT NULL, theme TEXT NOT NULL,
            input_json TEXT NOT NULL, result_json TEXT NOT NULL, draft_text TEXT NOT NULL, delivery_text TEXT NOT NULL,
            notes TEXT NOT NULL, created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_reading_sessions_customer ON reading_sessions (customer_id, created_at);
        """;

    private const string SelectCustomers = """
        SELECT c.id, c.display_name, c.kana, c.birth_date, c.birth_time, c.gender, c.contact, c.notes,
               (SELECT s.theme FROM reading_sessions s WHERE s.customer_id = c.id ORDER BY s.created_at DESC, s.rowid DESC LIMIT 1),
               c.created_at
        FROM customers c
        """;

    private bool _ready;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await ReadCustomersAsync(connection.Command(
            SelectCustomers + """
             WHERE $text = '' OR instr(c.display_name, $text) > 0 OR instr(c.kana, $text) > 0
             ORDER BY c.created_at DESC, c.rowid DESC LIMIT $limit OFFSET $offset
            """,
            ("$text", query.Text), ("$limit", query.Limit), ("$offset", query.Offset)), cancellationToken);
    }

    public async Task AddAsync(CustomerDto customer, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var stamp = Stamp(customer.CreatedAt);
        await connection.Command(
            """
            INSERT INTO customers (id, display_name, kana, birth_date, birth_time, gender, contact, notes, created_at, updated_at)
            VALUES ($id, $name, $kana, $birth, $time, $gender, $contact, $notes, $stamp, $stamp)
            """,
            [.. Fields(customer), ("$stamp", stamp)]).ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<CustomerDto?> UpdateAsync(CustomerDto customer, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var changed = await connection.Command(
            """
            UPDATE customers SET display_name = $name, kana = $kana, birth_date = $birth, birth_time = $time,
                gender = $gender, contact = $contact, notes = $notes, updated_at = $stamp
            WHERE id = $id
            """,
            [.. Fields(customer), ("$stamp", Stamp(DateTimeOffset.UtcNow))]).ExecuteNonQueryAsync(cancellationToken);
        if (changed == 0)
        {
            return null;
        }

        var rows = await ReadCustomersAsync(
            connection.Command(SelectCustomers + " WHERE c.id = $id", ("$id", customer.CustomerId)), cancellationToken);
        return rows[0];
    }

    public async Task DeleteAsync(string customerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        foreach (var sql in new[] { "DELETE FROM reading_sessions WHERE customer_id = $id", "DELETE FROM customers WHERE id = $id" })
        {
            var command = connection.Command(sql, ("$id", customerId));
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    public async Task AddSessionAsync(ReadingSessionDto session, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var inserted = await connection.Command(
            """
            INSERT INTO reading_sessions (id, customer_id, rule_set_id, theme, input_json, result_json, draft_text, delivery_text, notes, created_at)
            SELECT $id, $customer, $ruleSet, $theme, $input, $result, $draft, $delivery, $notes, $created
            WHERE EXISTS (SELECT 1 FROM customers WHERE id = $customer)
            """,
            ("$id", session.SessionId), ("$customer", session.CustomerId), ("$ruleSet", session.RuleSetId), ("$theme", session.Theme),
            ("$input", session.InputJson), ("$result", session.ResultJson), ("$draft", session.DraftText),
            ("$delivery", session.DeliveryText), ("$notes", session.Notes), ("$created", Stamp(session.CreatedAt))).ExecuteNonQueryAsync(cancellationToken);
        if (inserted == 0)
        {
            throw new KeyNotFoundException("顧客が見つかりません: " + session.CustomerId);
        }
    }

    public async Task<IReadOnlyList<ReadingSessionDto>> ListSessionsAsync(string customerId, int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var reader = await connection.Command(
            """
            SELECT id, customer_id, rule_set_id, theme, input_json, result_json, draft_text, delivery_text, notes, created_at
            FROM reading_sessions WHERE customer_id = $customer ORDER BY created_at DESC, rowid DESC LIMIT $limit
            """,
            ("$customer", customerId), ("$limit", limit)).ExecuteReaderAsync(cancellationToken);
        var sessions = new List<ReadingSessionDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            sessions.Add(new ReadingSessionDto(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8), ParseStamp(reader.GetString(9))));
        }

        return sessions;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = await connections.OpenAsync(cancellationToken);
        if (!_ready)
        {
            await connection.Command(Schema).ExecuteNonQueryAsync(cancellationToken);
            _ready = true;
        }

        return connection;
    }

    private static (string, object?)[] Fields(CustomerDto c) =>
    [
        ("$id", c.CustomerId), ("$name", c.DisplayName), ("$kana", c.Kana),
        ("$birth", c.BirthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        ("$time", c.BirthTime?.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
        ("$gender", (int)c.Gender), ("$contact", c.Contact), ("$notes", c.Notes),
    ];

    private static async Task<IReadOnlyList<CustomerDto>> ReadCustomersAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var customers = new List<CustomerDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            customers.Add(new CustomerDto(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                DateOnly.ParseExact(reader.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.IsDBNull(4) ? null : TimeOnly.ParseExact(reader.GetString(4), "HH:mm:ss", CultureInfo.InvariantCulture),
                (Gender)reader.GetInt32(5), reader.GetString(6), reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8), ParseStamp(reader.GetString(9))));
        }

        return customers;
    }
}
