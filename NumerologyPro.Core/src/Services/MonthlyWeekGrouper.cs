/*
 * Splits a month's rated days into display weeks that end on Saturday or on the last day, numbered
 * from 1. Each block works out its own label, its count of ◎ and ○ days, and the dates of its
 * master days.
 */
namespace NumerologyPro.Core.Services;

/// <summary>月間運勢を週ごとにまとめる（UI向け）。</summary>
public sealed record MonthlyWeekBlock(
    int WeekIndex,
    DateOnly StartDate,
    DateOnly EndDate,
    IReadOnlyList<LuckyDay> Days)
{
    /// <summary>
    /// A one-day week, such as a month whose 1st is a Saturday, shows only its start date.
    /// </summary>
    public string Label => StartDate == EndDate
        ? $"第{WeekIndex}週（{StartDate.Month}/{StartDate.Day}）"
        : $"第{WeekIndex}週（{StartDate.Month}/{StartDate.Day}〜{EndDate.Month}/{EndDate.Day}）";

    public int GoodDayCount => Days.Count(d => d.Mark is "◎" or "○");

    public IReadOnlyList<int> MasterDays => Days
        .Where(d => d.IsMasterDay)
        .Select(d => d.Date.Day)
        .ToList();
}

public static class MonthlyWeekGrouper
{
    public static IReadOnlyList<MonthlyWeekBlock> GroupByWeek(IReadOnlyList<LuckyDay> days)
    {
        var blocks = new List<MonthlyWeekBlock>();
        if (days.Count == 0)
            return blocks;

        var current = new List<LuckyDay>();
        var weekIndex = 1;

        for (var i = 0; i < days.Count; i++)
        {
            current.Add(days[i]);
            // The input must be in date order. A block closes after each Saturday or after the
            // final element, so a month that starts on a Thursday has a first week of three days.
            var endOfWeek = days[i].Date.DayOfWeek == DayOfWeek.Saturday
                         || i == days.Count - 1;

            if (endOfWeek)
            {
                blocks.Add(new MonthlyWeekBlock(
                    weekIndex,
                    current[0].Date,
                    current[^1].Date,
                    current.ToArray()));
                weekIndex++;
                current = new List<LuckyDay>();
            }
        }

        return blocks;
    }
}
