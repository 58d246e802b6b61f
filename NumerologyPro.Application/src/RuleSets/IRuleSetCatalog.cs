/*
 * The rule-set catalogue's read-only contract. It lives in the Application project, under the
 * namespace its callers name, so the reading use cases can take it without a reference cycle.
 */
namespace NumerologyPro.Rulesets;

/// <summary>
/// Read-only view of the available rule sets: callers either enumerate every entry or fetch one by
/// its exact identifier.
/// </summary>
public interface IRuleSetCatalog
{
    /// <summary>
    /// Returns every rule set in the order the implementation built it, including the user-defined
    /// one.
    /// </summary>
    IReadOnlyList<RuleSetDescriptor> GetAll();
    /// <summary>
    /// Fetches the entry whose RuleSetId equals the given string, and fails instead of returning
    /// null when none does.
    /// </summary>
    RuleSetDescriptor GetRequired(string ruleSetId);
}
