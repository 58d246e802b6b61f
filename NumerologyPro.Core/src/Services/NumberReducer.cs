/*
 * Reduces a total by repeatedly summing its decimal digits. It stops at a single digit or at a
 * master number that the chosen mode keeps. Every intermediate value is recorded, so the reduction
 * path can be checked for a karmic debt number.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

public static class NumberReducer
{
    public static long SumDigits(long value)
    {
        var n = Math.Abs(value);
        long sum = 0;
        for (; n > 0; n /= 10) sum += n % 10;
        return sum;
    }

    /// <summary>
    /// Single digits always stop. 11 and 22 stop under Keep1122 or Keep112233, and 33 stops only under
    /// Keep112233. Every other value is reduced again.
    /// </summary>
    private static bool IsStopValue(long value, MasterNumberMode mode) => value switch
    {
        <= 9 => true,
        11 => mode is MasterNumberMode.Keep1122 or MasterNumberMode.Keep112233,
        22 => mode is MasterNumberMode.Keep1122 or MasterNumberMode.Keep112233,
        33 => mode == MasterNumberMode.Keep112233,
        _ => false,
    };

    private static readonly int[] KarmicDebtNumbers = { 13, 14, 16, 19 };

    public static CoreNumber Reduce(long total, CalculationProfile profile) =>
        Reduce(total, profile.MasterNumber, profile.KarmicDebt);

    public static CoreNumber Reduce(long total, MasterNumberMode masterMode, KarmicDebtMode debtMode)
    {
        var cycles = new List<long> { Math.Abs(total) };
        var current = Math.Abs(total);

        while (!IsStopValue(current, masterMode))
        {
            current = SumDigits(current);
            cycles.Add(current);
        }

        int? debt = null;
        if (debtMode == KarmicDebtMode.Detect)
        {
            foreach (var c in cycles)
            {
                // The first recorded value, scanning from the original total, that is 13, 14, 16
                // or 19 becomes the debt. For example, 49 gives 13 and then 4, so the debt is 13.
                if (KarmicDebtNumbers.Contains((int)c)) { debt = (int)c; break; }
            }
        }

        return new CoreNumber(Math.Abs(total), (int)current, cycles, debt);
    }

    public static int ReduceToSingleDigit(long total)
    {
        var t = Math.Abs(total);
        while (t > 9) t = SumDigits(t);
        return (int)t;
    }
}
