/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the customer register and the
 * reading sessions recorded for each customer, as the shell and App call them. The use cases check
 * their input and hand the rows to ICustomerRepository (SQLite in FortuneKit.Data.Customers).
 */
using FortuneKit.Data.Customers;
using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

/// <summary>
/// A customer as listed: LastReadingTheme is the theme of the newest reading session, null when
/// none was recorded; a missing birth date is default(DateOnly).
/// </summary>
public sealed record CustomerDto(
    string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender,
    string Contact, string Notes, string? LastReadingTheme, DateTimeOffset CreatedAt);

/// <summary>Part of a name or kana (empty lists everyone), then a page of Limit rows from Offset.</summary>
public sealed record CustomerSearchQuery(string Text, int Limit, int Offset);

public sealed record CreateCustomerRequest(
    string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender, string Contact, string Notes);

public sealed record UpdateCustomerRequest(
    string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender, string Contact, string Notes);

/// <summary>One recorded reading; the texts and JSON snapshots may be empty.</summary>
public sealed record ReadingSessionDto(
    string SessionId, string CustomerId, string RuleSetId, string Theme, string InputJson, string ResultJson,
    string DraftText, string DeliveryText, string Notes, DateTimeOffset CreatedAt);

public sealed record CreateReadingSessionRequest(
    string CustomerId, string RuleSetId, string Theme, string InputJson, string ResultJson,
    string DraftText, string DeliveryText, string Notes);

public sealed class InitializeCustomerStoreUseCase(ICustomerRepository repository)
{
    public Task ExecuteAsync(CancellationToken cancellationToken = default) => repository.InitializeAsync(cancellationToken);
}

public sealed class SearchCustomersUseCase(ICustomerRepository repository)
{
    public Task<IReadOnlyList<CustomerDto>> ExecuteAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default) =>
        repository.SearchAsync(query with { Text = query.Text?.Trim() ?? "", Limit = Math.Max(query.Limit, 0), Offset = Math.Max(query.Offset, 0) }, cancellationToken);
}

public sealed class CreateCustomerUseCase(ICustomerRepository repository)
{
    /// <exception cref="ArgumentException">The display name is empty.</exception>
    public async Task<CustomerDto> ExecuteAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        var customer = new CustomerDto(
            "C-" + Guid.NewGuid().ToString("N")[..12], CustomerRules.RequireName(request.DisplayName), request.Kana?.Trim() ?? "",
            request.BirthDate, request.BirthTime, request.Gender, request.Contact ?? "", request.Notes ?? "", null, DateTimeOffset.UtcNow);
        await repository.AddAsync(customer, cancellationToken);
        return customer;
    }
}

public sealed class UpdateCustomerUseCase(ICustomerRepository repository)
{
    /// <exception cref="ArgumentException">The display name is empty.</exception>
    /// <exception cref="KeyNotFoundException">No customer has the id.</exception>
    public async Task<CustomerDto> ExecuteAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        var name = CustomerRules.RequireName(request.DisplayName);
        var updated = await repository.UpdateAsync(
            new CustomerDto(request.CustomerId, name, request.Kana?.Trim() ?? "", request.BirthDate, request.BirthTime,
                request.Gender, request.Contact ?? "", request.Notes ?? "", null, default),
            cancellationToken);
        return updated ?? throw new KeyNotFoundException("顧客が見つかりません: " + request.CustomerId);
    }
}

public sealed class DeleteCustomerUseCase(ICustomerRepository repository)
{
    /// <summary>Deletes the customer together with all of their reading sessions.</summary>
    public Task ExecuteAsync(string customerId, CancellationToken cancellationToken = default) =>
        repository.DeleteAsync(customerId, cancellationToken);
}

public sealed class CreateReadingSessionUseCase(ICustomerRepository repository)
{
    public async Task<ReadingSessionDto> ExecuteAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerId))
        {
            throw new ArgumentException("鑑定履歴を記録する顧客を指定してください。", nameof(request));
        }

        var session = new ReadingSessionDto(
            Guid.NewGuid().ToString("N"), request.CustomerId, request.RuleSetId ?? "", request.Theme ?? "", request.InputJson ?? "",
            request.ResultJson ?? "", request.DraftText ?? "", request.DeliveryText ?? "", request.Notes ?? "", DateTimeOffset.UtcNow);
        await repository.AddSessionAsync(session, cancellationToken);
        return session;
    }
}

public sealed class ListReadingSessionsUseCase(ICustomerRepository repository)
{
    /// <summary>The customer's sessions, newest first, at most <paramref name="limit"/>.</summary>
    public Task<IReadOnlyList<ReadingSessionDto>> ExecuteAsync(string customerId, int limit, CancellationToken cancellationToken = default) =>
        repository.ListSessionsAsync(customerId, Math.Max(limit, 0), cancellationToken);
}

internal static class CustomerRules
{
    public static string RequireName(string? displayName) =>
        string.IsNullOrWhiteSpace(displayName)
            ? throw new ArgumentException("顧客の氏名を入力してください。", nameof(displayName))
            : displayName.Trim();
}
