/*
 * Gathers the numbers shown for one day: the pinnacle and challenge periods containing the
 * client's age, the personal year and month from the engine, and that day's entry from the month's
 * lucky-day list.
 */
namespace NumerologyPro.Core.Services;

/// <summary>
/// 本日の数秘術コックピットに必要な数値をまとめたスナップショット。
/// 現在のピナクル・現在のチャレンジ・今年の流れ・今月の流れ・今日の数秘ナンバー・年齢。
/// </summary>
public sealed record NumerologyCockpitSnapshot(
    Domain.PinnacleEntry CurrentPinnacle,
    Domain.ChallengeEntry CurrentChallenge,
    Domain.CoreNumber ThisYear,
    Domain.CoreNumber ThisMonth,
    LuckyDay Today,
    int Age);

public static class NumerologyCockpitSnapshotBuilder
{
    public static NumerologyCockpitSnapshot Build(
        INumerologyCalculationEngine engine,
        Domain.NumerologyChart chart,
        System.DateOnly asOf)
    {
        // Age is the calendar-year difference and is not reduced when the birthday is still ahead;
        // born 1990-12-01 with asOf 2025-03-01 gives 35.
        var age = System.Math.Max(0, asOf.Year - chart.Input.BirthDate.Year);

        // A null EndAge makes the period open-ended, and the first matching entry wins where
        // ranges touch.
        var pinnacle = chart.Pinnacles.FirstOrDefault(p =>
            age >= p.StartAge && age <= (p.EndAge ?? int.MaxValue));
        var challenge = chart.Challenges.FirstOrDefault(c =>
            age >= c.StartAge && age <= (c.EndAge ?? int.MaxValue));

        var dateResult = engine.Compute(chart.Input, chart.Profile, asOf);
        // First throws InvalidOperationException if the month's list has no entry for asOf.
        var today = LuckyDayCalculator.ForMonth(engine, chart, asOf.Year, asOf.Month)
            .First(d => d.Date == asOf);

        return new NumerologyCockpitSnapshot(
            pinnacle, challenge, dateResult.PersonalYear,
            dateResult.PersonalMonth, today, age);
    }
}
