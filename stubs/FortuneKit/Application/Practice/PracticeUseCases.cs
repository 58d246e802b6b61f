/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the practice book: appointments
 * with their fees, and the revenue read from them. Revenue counts the appointments whose time has
 * come (ScheduledAt up to now, by this PC's clock and time zone); later ones are "upcoming".
 */
using FortuneKit.Data.Practice;

namespace FortuneKit.Application.Practice;

/// <summary>An appointment; Fee is in yen.</summary>
public sealed record AppointmentDto(
    string AppointmentId, string CustomerName, DateTimeOffset ScheduledAt, int Fee, string Theme, string Status, string Notes);

public sealed record CreateAppointmentRequest(
    string CustomerName, DateTimeOffset ScheduledAt, int Fee, string Theme, string Status, string Notes);

/// <summary>This month's and all-time realised appointments and revenue, and the count still to come.</summary>
public sealed record RevenueSummaryDto(int MonthCount, long MonthRevenue, int TotalCount, long TotalRevenue, int UpcomingCount);

/// <summary>One calendar month ("yyyy/MM") of realised appointments.</summary>
public sealed record MonthlyRevenueDto(string Month, int Count, long Revenue);

public sealed class InitializePracticeStoreUseCase(IPracticeRepository repository)
{
    public Task ExecuteAsync(CancellationToken cancellationToken = default) => repository.InitializeAsync(cancellationToken);
}

public sealed class CreateAppointmentUseCase(IPracticeRepository repository)
{
    /// <exception cref="ArgumentException">The name is empty or the fee is negative.</exception>
    public async Task<AppointmentDto> ExecuteAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("予約のお名前を入力してください。", nameof(request));
        }

        if (request.Fee < 0)
        {
            throw new ArgumentException("料金は0円以上で入力してください。", nameof(request));
        }

        var appointment = new AppointmentDto(Guid.NewGuid().ToString("N"), request.CustomerName.Trim(), request.ScheduledAt,
            request.Fee, request.Theme ?? "", request.Status ?? "", request.Notes ?? "");
        await repository.AddAppointmentAsync(appointment, cancellationToken);
        return appointment;
    }
}

public sealed class ListAppointmentsUseCase(IPracticeRepository repository)
{
    /// <summary>At most <paramref name="limit"/> appointments, latest date first.</summary>
    public Task<IReadOnlyList<AppointmentDto>> ExecuteAsync(int limit, CancellationToken cancellationToken = default) =>
        repository.ListAppointmentsAsync(Math.Max(limit, 0), cancellationToken);
}

public sealed class GetRevenueSummaryUseCase(IPracticeRepository repository)
{
    public async Task<RevenueSummaryDto> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var all = await repository.ListAppointmentsAsync(int.MaxValue, cancellationToken);
        var done = all.Where(a => a.ScheduledAt <= now).ToList();
        var month = done.Where(a => a.ScheduledAt.ToLocalTime() is var local && local.Year == now.Year && local.Month == now.Month).ToList();
        return new(month.Count, month.Sum(a => (long)a.Fee), done.Count, done.Sum(a => (long)a.Fee), all.Count - done.Count);
    }
}

public sealed class GetMonthlyRevenueUseCase(IPracticeRepository repository)
{
    /// <summary>One row per month for the last <paramref name="months"/> months up to this one, oldest first, empty months included.</summary>
    public async Task<IReadOnlyList<MonthlyRevenueDto>> ExecuteAsync(int months, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var byMonth = (await repository.ListAppointmentsAsync(int.MaxValue, cancellationToken))
            .Where(a => a.ScheduledAt <= now)
            .ToLookup(a => a.ScheduledAt.ToLocalTime().ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture));
        var first = new DateTime(now.Year, now.Month, 1).AddMonths(1 - Math.Max(months, 0));
        return Enumerable.Range(0, Math.Max(months, 0))
            .Select(i => first.AddMonths(i).ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture))
            .Select(m => new MonthlyRevenueDto(m, byMonth[m].Count(), byMonth[m].Sum(a => (long)a.Fee)))
            .ToList();
    }
}
