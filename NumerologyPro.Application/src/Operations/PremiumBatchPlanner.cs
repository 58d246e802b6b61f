/*
 * Splits a customer list into premium-report targets and skipped names, first narrowing it to a
 * chosen ID set when one is given. Both lists are returned together so callers can report what was
 * left out.
 */
using FortuneKit.Domain;

namespace NumerologyPro.Application.Operations;

/// <summary>
/// Pure selection logic for a premium batch run: turns a customer list into the runnable targets and
/// the skipped (no-birth-date) names.
/// </summary>
public static class PremiumBatchPlanner
{
    /// <summary>
    /// Selects targets from <paramref name="customers"/> (only those whose IDs appear in
    /// <paramref name="selectedCustomerIds"/> when that list is supplied; otherwise all). Customers
    /// without a usable birth date are routed to <see cref="SelectionResult.SkippedNames"/>.
    /// </summary>
    public static SelectionResult SelectTargets(
        IEnumerable<(string Id, string Name, string Kana, DateOnly BirthDate, Gender Gender)> customers,
        IReadOnlyCollection<string>? selectedCustomerIds = null)
    {
        // A null or empty selection means no filter, so an empty list selects everyone. Selected
        // IDs that match no customer are simply ignored.
        var source = selectedCustomerIds is { Count: > 0 }
            ? customers.Where(c => selectedCustomerIds.Contains(c.Id))
            : customers;

        var targets = new List<PremiumBatchTarget>();
        var skipped = new List<string>();

        foreach (var c in source)
        {
            // A default DateOnly, the same as DateOnly.MinValue, marks a missing birth date.
            if (c.BirthDate == default)
            {
                // Falls back to the ID when the name is blank, so ("C7", " ", ...) yields "C7".
                skipped.Add(string.IsNullOrWhiteSpace(c.Name) ? c.Id : c.Name);
                continue;
            }

            targets.Add(new PremiumBatchTarget(c.Id, c.Name, c.Kana, c.BirthDate, c.Gender));
        }

        return new SelectionResult(targets, skipped);
    }

    public sealed record SelectionResult(
        IReadOnlyList<PremiumBatchTarget> Targets,
        IReadOnlyList<string> SkippedNames);
}
