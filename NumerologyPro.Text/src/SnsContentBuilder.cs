/*
 * Builds three post cards from a calculation profile and a date: universal year, month and day
 * labels with the day's theme and meaning, a card from the birthday number of the date's day of
 * month, and seven dated universal-day labels flagged as master or not. The builders share no
 * state and pass the same profile to every calculator call.
 */
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Text;

public static class SnsContentBuilder
{
    /// <summary>今日の世界カード（X チャント投稿 #1）。</summary>
    public static SnsTodayWorldCard BuildTodayWorld(CalculationProfile profile, DateOnly date)
    {
        var u = UniversalNumberCalculator.For(date, profile);

        return new SnsTodayWorldCard(
            date,
            u.UniversalYear.Label,
            u.UniversalMonth.Label,
            u.UniversalDay.Label,
            NumberCatalog.Theme(u.UniversalDay.Value),
            NumberCatalog.Meaning(u.UniversalDay.Value));
    }

    /// <summary>実は今日カード（X チャント投稿 #2）。</summary>
    public static SnsTodayBornCard BuildTodayBorn(CalculationProfile profile, DateOnly date)
    {
        // Only the day of month feeds this, so the 14th of any month gives the same card.
        var number = NumerologyCalculationEngine.ComputeBirthdayNumber(date.Day, profile);

        return new SnsTodayBornCard(
            date,
            number.Label,
            NumberCatalog.Theme(number.Value),
            NumberCatalog.Keywords(number.Value),
            NumberCatalog.Meaning(number.Value));
    }

    /// <summary>今週カレンダー（X チャント投稿 #3）。</summary>
    public static SnsWeekCalendarCard BuildWeek(CalculationProfile profile, DateOnly weekStart)
    {
        var days = new List<SnsWeekDayCard>(capacity: 7);

        // Covers weekStart and the six following days, e.g. a Monday start ends on Sunday.
        for (var offset = 0; offset < 7; offset++)
        {
            var date = weekStart.AddDays(offset);
            var u = UniversalNumberCalculator.For(date, profile);
            // Only the universal day is kept per date.
            days.Add(new SnsWeekDayCard(date, u.UniversalDay.Label, u.UniversalDay.IsMaster));
        }

        return new SnsWeekCalendarCard(weekStart, days);
    }
}
