/*
 * Records for a yearly essence calendar: each year holds an age, an essence number and transit
 * letters joined for display.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

public sealed record TransitLetter(string Part, char Letter, int Value, int YearInLetter);

public sealed record EssenceYear(int Age, int Year, CoreNumber Essence, IReadOnlyList<TransitLetter> Transits)
{
    /// <summary>トランジット文字を「・」区切りで並べたラベル。</summary>
    public string TransitLabel => string.Join("・", Transits.Select(t => t.Letter));
}
