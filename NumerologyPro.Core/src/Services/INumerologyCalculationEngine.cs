/*
 * Contract: build a chart from a birth profile, rule set and reference date, then derive
 * personal-year points from that chart.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

public interface INumerologyCalculationEngine
{
    NumerologyChart Compute(BirthProfile profile, CalculationProfile ruleset, DateOnly referenceDate);

    IReadOnlyList<PersonalYearPoint> PersonalYearSeries(NumerologyChart chart, int fromYear, int count);
}
