/*
 * Runs a reading: resolves the rule set, computes the chart, writes the reading text for the theme
 * and lists the twelve personal months of the reference year. The user-defined rule set is read
 * from its store on every call, so a profile saved a moment ago applies at once. An unknown rule
 * set id fails with the catalog's InvalidOperationException.
 */
using NumerologyPro.Application.RuleSets;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Rulesets;

namespace NumerologyPro.Application.Readings;

/// <summary>鑑定1回分の結果（チャート・本文・月運12か月）。</summary>
public sealed record ReadingExecutionResult(NumerologyChart Chart, ReadingTextDto Text, IReadOnlyList<CycleRowDto> MonthlyCycles);

public sealed class ExecuteReadingUseCase
{
    private readonly IRuleSetCatalog _catalog;
    private readonly IUserRuleSetStore _userStore;
    private readonly INumerologyCalculationEngine _engine;
    private readonly IProfessionalReadingTextGenerator _textGenerator;

    public ExecuteReadingUseCase(IRuleSetCatalog catalog, IUserRuleSetStore userStore,
        INumerologyCalculationEngine engine, IProfessionalReadingTextGenerator textGenerator)
    {
        _catalog = catalog;
        _userStore = userStore;
        _engine = engine;
        _textGenerator = textGenerator;
    }

    public ReadingExecutionResult Execute(BirthProfile profile, string ruleSetId, string theme)
    {
        var chart = ComputeChart(profile, ruleSetId);
        return new ReadingExecutionResult(chart, _textGenerator.Generate(chart, theme), BuildMonthlyCycles(chart));
    }

    /// <summary>基準日（省略時は今日）でチャートだけを計算する。</summary>
    public NumerologyChart ComputeChart(BirthProfile profile, string ruleSetId, DateOnly? referenceDate = null) =>
        _engine.Compute(profile, ResolveProfile(ruleSetId), referenceDate ?? DateOnly.FromDateTime(DateTime.Today));

    /// <summary>
    /// Computes the profile under every rule set. The first catalog entry is the baseline; each
    /// other row names the numbers whose labels differ from it.
    /// </summary>
    public IReadOnlyList<RuleSetComparisonRowDto> CompareAllRuleSets(BirthProfile profile)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var charts = _catalog.GetAll().Select(r => (r, Chart: _engine.Compute(profile, ResolveProfile(r.RuleSetId), today))).ToList();
        static string[] Cells(NumerologyChart c) =>
        [
            c.LifePath.Label, c.Expression.Label, c.SoulUrge.Label, c.Personality.Label, c.Birthday.Label, c.Maturity.Label,
            c.KarmicDebts.Count == 0 ? "—" : string.Join("・", c.KarmicDebts.Select(d => $"{d.Source}{d.Debt}")),
        ];
        string[] names = ["ライフパス", "ディスティニー", "ソウル", "パーソナリティ", "バースデー", "マチュリティ", "カルミックデット"];
        var baseline = charts.Count == 0 ? [] : Cells(charts[0].Chart);
        return charts.Select((x, i) =>
        {
            var cells = Cells(x.Chart);
            var diffs = names.Where((_, k) => cells[k] != baseline[k]).ToList();
            var memo = i == 0 ? "基準" : diffs.Count == 0 ? "基準と同じ" : string.Join("・", diffs);
            return new RuleSetComparisonRowDto(x.r.RuleSetId, x.r.DisplayName, cells[0], cells[1], cells[2], cells[3], cells[4], cells[5], cells[6], memo);
        }).ToList();
    }

    public IReadOnlyList<NamingCandidate> EvaluateNaming(
        IEnumerable<string> candidates, string ruleSetId, int? targetNumber, int? ownerLifePath, bool businessMode) =>
        NamingAnalyzer.Evaluate(candidates, ResolveProfile(ruleSetId), targetNumber, ownerLifePath, businessMode);

    private CalculationProfile ResolveProfile(string ruleSetId) =>
        (ruleSetId == RuleSetIds.UserDefined ? _userStore.Load() : null) ?? _catalog.GetRequired(ruleSetId).Profile;

    private static IReadOnlyList<CycleRowDto> BuildMonthlyCycles(NumerologyChart chart)
    {
        var year = chart.ReferenceDate.Year;
        return Enumerable.Range(1, 12).Select(m =>
        {
            var month = NumberReducer.Reduce(chart.PersonalYear.Value + m,
                chart.Profile.PersonalCycle == PersonalCycleMode.PreserveMaster ? chart.Profile.MasterNumber : MasterNumberMode.ReduceAll,
                KarmicDebtMode.None);
            var note = m == chart.ReferenceDate.Month ? "今月" : "";
            return new CycleRowDto("パーソナルマンス", $"{year}年{m}月", month.Label, NumberCatalog.Theme(month.Value), note);
        }).ToList();
    }
}
