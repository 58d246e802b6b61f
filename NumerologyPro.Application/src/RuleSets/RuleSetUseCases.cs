/*
 * Rule-set use cases for the shell: list the rule sets, read the user-defined profile (the saved
 * one, else the catalog's defaults) and save it.
 */
using NumerologyPro.Core.Domain;
using NumerologyPro.Rulesets;

namespace NumerologyPro.Application.RuleSets;

public static class RuleSetIds
{
    /// <summary>ピタゴラス式標準（カタログ先頭・体験版で選べる唯一の流派）。</summary>
    public const string PythagoreanBase = "STANDARD_JP";
    /// <summary>
    /// This is the only identifier for which ExecuteReadingUseCase and GetUserRuleSetUseCase ask
    /// the store first; every other identifier goes straight to the catalog.
    /// </summary>
    public const string UserDefined = "USER_DEFINED";
}

/// <summary>流派選択欄の1項目。</summary>
public sealed record RuleSetOptionDto(string RuleSetId, string DisplayName, string Description, bool Editable);

public sealed class GetRuleSetsUseCase
{
    private readonly IRuleSetCatalog _catalog;
    public GetRuleSetsUseCase(IRuleSetCatalog catalog) => _catalog = catalog;

    /// <summary>
    /// This projects every catalog entry in catalog order with no filtering, so the user-defined
    /// entry is listed too.
    /// </summary>
    public IReadOnlyList<RuleSetOptionDto> Execute() =>
        _catalog.GetAll().Select(r => new RuleSetOptionDto(r.RuleSetId, r.DisplayName, r.Description, r.Editable)).ToList();
}

public sealed class GetUserRuleSetUseCase
{
    private readonly IRuleSetCatalog _catalog;
    private readonly IUserRuleSetStore _store;
    public GetUserRuleSetUseCase(IRuleSetCatalog catalog, IUserRuleSetStore store) { _catalog = catalog; _store = store; }

    /// <summary>
    /// When the store holds nothing usable, the catalog's USER_DEFINED profile is shown.
    /// GetRequired throws if the catalog lacks that entry.
    /// </summary>
    public CalculationProfile Execute() => _store.Load() ?? _catalog.GetRequired(RuleSetIds.UserDefined).Profile;
}

public sealed class SaveUserRuleSetUseCase
{
    private readonly IUserRuleSetStore _store;
    public SaveUserRuleSetUseCase(IUserRuleSetStore store) => _store = store;

    /// <summary>
    /// The store is called directly. The next reading that resolves USER_DEFINED loads this
    /// profile, because the store is read on every call.
    /// </summary>
    public void Execute(CalculationProfile profile) => _store.Save(profile);
}
