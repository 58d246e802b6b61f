/*
 * Derives a date's universal year, month and day by chaining reductions, each step adding the next
 * date part to the previous reduced value.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

/// <summary>指定日のユニバーサル年・月・日数（その日の宇宙エネルギー）。</summary>
public sealed record UniversalNumbers(
    DateOnly Date,
    CoreNumber UniversalYear,
    CoreNumber UniversalMonth,
    CoreNumber UniversalDay);

/// <summary>指定日のユニバーサル年月日を算出します（年・月・日を順に足して還元）。</summary>
public static class UniversalNumberCalculator
{
    /// <summary>指定日のユニバーサル年・月・日数を算出します。</summary>
    public static UniversalNumbers For(DateOnly date, CalculationProfile profile)
    {
        // Any PersonalCycle other than its default forces all master numbers to be preserved;
        // otherwise the profile's MasterNumber mode applies.
        var mode = profile.PersonalCycle == default
            ? profile.MasterNumber
            : MasterNumberMode.Keep112233;

        var year = NumberReducer.Reduce(NumberReducer.SumDigits(date.Year), mode, KarmicDebtMode.None);
        // The month adds the reduced year rather than the raw year. For example, 2024 has digit
        // sum 8, so May reduces 8 + 5 = 13.
        var month = NumberReducer.Reduce(year.Value + date.Month, mode, KarmicDebtMode.None);
        var day = NumberReducer.Reduce(month.Value + date.Day, mode, KarmicDebtMode.None);
        return new UniversalNumbers(date, year, month, day);
    }
}
