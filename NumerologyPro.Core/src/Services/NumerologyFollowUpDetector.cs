/*
 * Finds, per client, the personal year, pinnacle and challenge changes and the next birthday that
 * fall after today and within one to three months, for follow-up lists. Detect builds a chart with
 * the engine and reuses NumerologyChangeTimelineBuilder for the changes. It keeps only the three
 * follow-up kinds and adds the birthday. DetectAll runs Detect for every client and merges the
 * results into one date-ordered list.
 */
using FortuneKit.Domain;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

/// <summary>数秘術フォローアップのイベント（数秘の切替・誕生日）。</summary>
public sealed record NumerologyFollowUpEvent(
    string CustomerId,
    string CustomerName,
    DateOnly Date,
    string Kind,      // パーソナルイヤー / ピナクル / チャレンジ / 誕生日
    string Title,
    string Detail);

/// <summary>
/// ResolveKind maps the timeline builder's category strings onto these constants by exact text, so
/// both sides must stay identical.
/// </summary>
public static class NumerologyFollowUpKinds
{
    public const string PersonalYear = "パーソナルイヤー";
    public const string Pinnacle = "ピナクル";
    public const string Challenge = "チャレンジ";
    public const string Birthday = "誕生日";

    public static readonly IReadOnlyList<string> All =
        [PersonalYear, Pinnacle, Challenge, Birthday];
}

/// <summary>
/// 「今日から指定月数（1〜3か月）以内に、鑑定上意味のある切り替わりが来る人」を抽出する。
/// 検知対象：パーソナルイヤー切替／ピナクル切替／チャレンジ切替／誕生日。
/// </summary>
public static class NumerologyFollowUpDetector
{
    /// <summary>1人の切替・誕生日イベントを検知する。</summary>
    public static IReadOnlyList<NumerologyFollowUpEvent> Detect(
        INumerologyCalculationEngine engine,
        string customerId,
        string customerName,
        DateOnly birthDate,
        Gender gender,
        DateOnly today,
        int months,
        CalculationProfile? calcProfile = null)
    {
        var events = new List<NumerologyFollowUpEvent>();
        // months is clamped to 1..3, so 0 becomes one month and 6 becomes three; end is inclusive.
        var end = today.AddMonths(Math.Clamp(months, 1, 3));

        NumerologyChart chart;
        try
        {
            var profile = calcProfile ?? DefaultProfile;
            // Only the name, birth date and gender are supplied; the remaining arguments are empty
            // strings and null.
            var birth = new BirthProfile(customerName, "", "", null, birthDate, gender);
            chart = engine.Compute(birth, profile, today);
        }
        catch
        {
            // Any failure while building the chart yields no events for this client, so DetectAll
            // carries on with the other clients.
            return events;
        }

        // パーソナルイヤー／ピナクル／チャレンジの切替。
        foreach (var item in NumerologyChangeTimelineBuilder.Build(engine, chart, today, end))
        {
            // Title and Detail are carried over unchanged from the timeline event.
            var kind = ResolveKind(item.Category);
            if (kind is not null)
            {
                events.Add(new NumerologyFollowUpEvent(
                    customerId, customerName, item.Date, kind, item.Title, item.Detail));
            }
        }

        // 誕生日（期間内にあるもの）。
        var birthday = NextBirthday(birthDate, today);
        // NextBirthday is always after today, so a birthday on today is not reported; the age
        // shown is the one reached on that birthday.
        if (birthday <= end)
        {
            var age = birthday.Year - birthDate.Year;
            events.Add(new NumerologyFollowUpEvent(
                customerId, customerName, birthday, NumerologyFollowUpKinds.Birthday,
                $"{age}歳の誕生日",
                $"{birthday:M月d日}"));
        }

        // Change and birthday events on the same date keep the order they were added in, with
        // changes first.
        return events
            .OrderBy(e => e.Date)
            .ToList();
    }

    /// <summary>全顧客の切替・誕生日を検知する。</summary>
    public static IReadOnlyList<NumerologyFollowUpEvent> DetectAll(
        INumerologyCalculationEngine engine,
        IEnumerable<(string Id, string Name, DateOnly BirthDate, Gender Gender)> customers,
        DateOnly today,
        int months,
        CalculationProfile? calcProfile = null)
    {
        var events = new List<NumerologyFollowUpEvent>();
        foreach (var c in customers)
        {
            events.AddRange(Detect(engine, c.Id, c.Name, c.BirthDate, c.Gender, today, months, calcProfile));
        }
        // Ties on date are broken by ordinal name comparison, so the order does not depend on the
        // current culture.
        return events
            .OrderBy(e => e.Date)
            .ThenBy(e => e.CustomerName, StringComparer.Ordinal)
            .ToList();
    }

    private static string? ResolveKind(string category) => category switch
    {
        "パーソナルイヤー" => NumerologyFollowUpKinds.PersonalYear,
        "ピナクル" => NumerologyFollowUpKinds.Pinnacle,
        "チャレンジ" => NumerologyFollowUpKinds.Challenge,
        _ => null, // パーソナルマンス・エッセンス・世界数はフォローアップ対象外。
    };

    private static DateOnly NextBirthday(DateOnly birthDate, DateOnly today)
    {
        var day = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year, birthDate.Month));
        var candidate = new DateOnly(today.Year, birthDate.Month, day);
        // A birthday on or before today moves to next year, and a 29 February birth becomes 28
        // February in common years; birth 2000-02-29 with today 2025-03-01 gives 2026-02-28.
        if (candidate <= today)
        {
            day = Math.Min(birthDate.Day,
                DateTime.DaysInMonth(today.Year + 1, birthDate.Month));
            candidate = new DateOnly(today.Year + 1, birthDate.Month, day);
        }
        return candidate;
    }

    /// <summary>
    /// Used whenever Detect or DetectAll receives no profile.
    /// </summary>
    public static readonly CalculationProfile DefaultProfile = new(
        RuleSetId: "STANDARD_JP",
        DisplayName: "ピタゴラス式標準",
        LetterMap: LetterMapMode.Pythagorean,
        MasterNumber: MasterNumberMode.Keep112233,
        YClassification: YClassificationMode.AlwaysConsonant,
        LifePath: LifePathMethod.DigitSumAll,
        KarmicDebt: KarmicDebtMode.Detect,
        BirthdayNumber: BirthdayNumberMode.PreserveMaster,
        PersonalCycle: PersonalCycleMode.PreserveMaster);
}
