namespace NumerologyPro.Text;

/// <summary>SNS 静的画像の元になる当日カード。</summary>
public sealed record SnsTodayWorldCard(
    DateOnly Date,
    string UniversalYearLabel,
    string UniversalMonthLabel,
    string UniversalDayLabel,
    string Theme,
    string Meaning);

/// <summary>誕生日カード。</summary>
public sealed record SnsTodayBornCard(
    DateOnly Date,
    string BirthdayLabel,
    string Theme,
    string Keywords,
    string Meaning);

/// <summary>週間カレンダー上の 1 日。マスターナンバー（11 / 22 / 33）の日は IsMaster で示す。</summary>
public sealed record SnsWeekDayCard(
    DateOnly Date,
    string UniversalDayLabel,
    bool IsMaster);

/// <summary>週間カレンダー（7 日サイクル）。</summary>
public sealed record SnsWeekCalendarCard(
    DateOnly WeekStart,
    IReadOnlyList<SnsWeekDayCard> Days);
