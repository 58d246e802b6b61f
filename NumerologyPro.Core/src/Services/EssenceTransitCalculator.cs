/*
 * Transit letters and the essence number for an age. Each part of the romanized name is read as a
 * repeating track in which every letter lasts as many years as its value; the letters active in
 * all parts at an age are that year's transits, and the sum of their values, reduced under the
 * chart's master-number mode, is the essence. Letters valued 0 take no years.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

public static class EssenceTransitCalculator
{
    public static EssenceYear ForAge(NumerologyChart chart, int age)
    {
        var map = chart.Profile.LetterMap;
        var transits = new List<TransitLetter>();
        var parts = (chart.Input.RomanSpelling ?? string.Empty).Split(new[] { ' ', '\t', '\u3000', '-', '・' },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts.Select(LetterValueTable.CleanLetters).Where(p => p.Length > 0))
        {
            var cycle = part.Sum(c => LetterValueTable.ValueOf(c, map));
            if (cycle == 0) continue;
            var position = Math.Max(0, age) % cycle;
            foreach (var c in part)
            {
                var value = LetterValueTable.ValueOf(c, map);
                if (position < value)
                {
                    transits.Add(new TransitLetter(part, c, value, position + 1));
                    break;
                }
                position -= value;
            }
        }
        var essence = NumberReducer.Reduce(transits.Sum(t => (long)t.Value), chart.Profile.MasterNumber, KarmicDebtMode.None);
        return new EssenceYear(age, chart.Input.BirthDate.Year + age, essence, transits);
    }

    public static IReadOnlyList<EssenceYear> Timeline(NumerologyChart chart, int fromAge, int count) =>
        Enumerable.Range(fromAge, Math.Max(0, count)).Select(age => ForAge(chart, age)).ToList();
}
