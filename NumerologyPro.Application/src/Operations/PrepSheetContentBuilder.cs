/*
 * One appointment's block on the day's session prep sheet. The appointment's name is matched to
 * the customer register by the caller (exact display name); a single match brings the customer's
 * numbers for the appointment date (core numbers, personal year, month and day, the current
 * pinnacle, the changes of the next three months), the latest reading session and the latest
 * cockpit note. No match, or several customers of that name, leaves only the appointment and a
 * note asking to confirm the birth date at reception. Numbers use the standard rule set, as the
 * follow-up detector does.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Application.Operations;

/// <summary>
/// 準備シートの1予約ぶん。Facts は Group（基本・コアナンバー・当日の周期・近い変わり目・前回の鑑定・前回のメモ）ごとの行。
/// MatchNote は顧客台帳と結びつかなかったときの注意（結びついたときは空）。
/// </summary>
public sealed record PrepSheetEntry(
    DateTimeOffset ScheduledAt,
    string CustomerName,
    string Theme,
    string AppointmentNotes,
    bool IsMatched,
    string MatchNote,
    IReadOnlyList<ReadingLineDto> Facts);

public static class PrepSheetContentBuilder
{
    /// <summary>予約名と一致した顧客（ローマ字つづりは保存済みか仮名から）。</summary>
    public sealed record CustomerLookup(string CustomerId, string DisplayName, string RomanSpelling, DateOnly BirthDate, FortuneKit.Domain.Gender Gender);

    public static PrepSheetEntry Build(
        INumerologyCalculationEngine engine,
        AppointmentDto appointment,
        CustomerLookup? lookup,
        DateOnly targetDate,
        ReadingSessionDto? latestSession,
        CockpitNoteEntry? latestNote,
        bool isAmbiguousMatch = false)
    {
        var facts = new List<ReadingLineDto>();
        var matchNote = isAmbiguousMatch ? "同じお名前の顧客が複数登録されています。受付で生年月日を確認してください。"
            : lookup is null ? "顧客台帳に同じお名前が見つかりません。初回の方は受付で生年月日を伺ってください。"
            : lookup.BirthDate == default ? "生年月日が未登録です。受付で伺ってください。" : "";
        if (lookup is not null && !isAmbiguousMatch && lookup.BirthDate != default)
        {
            var birth = new BirthProfile(lookup.DisplayName, "", lookup.RomanSpelling, "", lookup.BirthDate, lookup.Gender);
            var chart = engine.Compute(birth, NumerologyFollowUpDetector.DefaultProfile, targetDate);
            var snapshot = NumerologyCockpitSnapshotBuilder.Build(engine, chart, targetDate);
            facts.Add(new("基本", "生年月日", $"{lookup.BirthDate:yyyy/MM/dd}（{snapshot.Age}歳）", ""));
            facts.Add(new("基本", "つづり", chart.NormalizedSpelling, ""));
            foreach (var (label, n) in new[] { ("ライフパス", chart.LifePath), ("ディスティニー", chart.Expression), ("ソウル", chart.SoulUrge), ("パーソナリティ", chart.Personality) })
            {
                facts.Add(new("コアナンバー", label, n.LabelWithDebt, NumberCatalog.Theme(n.Value)));
            }
            facts.Add(new("当日の周期", "パーソナルイヤー", snapshot.ThisYear.Label, NumberCatalog.Theme(snapshot.ThisYear.Value)));
            facts.Add(new("当日の周期", "パーソナルマンス", snapshot.ThisMonth.Label, NumberCatalog.Theme(snapshot.ThisMonth.Value)));
            facts.Add(new("当日の周期", "パーソナルデー", snapshot.Today.Mark + snapshot.Today.PersonalDayLabel, snapshot.Today.Keyword));
            if (snapshot.CurrentPinnacle is { } p)
            {
                facts.Add(new("当日の周期", $"第{p.Index}ピナクル", p.Number.Label, p.PeriodLabel));
            }
            foreach (var e in NumerologyChangeTimelineBuilder.Build(engine, chart, targetDate, targetDate.AddMonths(3))
                         .Where(e => e.Category is "パーソナルイヤー" or "ピナクル" or "チャレンジ" or "パーソナルマンス").Take(3))
            {
                facts.Add(new("近い変わり目", $"{e.Date:yyyy/MM/dd}", e.Title, e.Detail));
            }
            if (latestSession is not null)
            {
                facts.Add(new("前回の鑑定", latestSession.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd"), latestSession.Theme, latestSession.Notes));
            }
            if (latestNote is not null)
            {
                facts.Add(new("前回のメモ", latestNote.SavedAt.ToLocalTime().ToString("yyyy/MM/dd"), latestNote.Text, latestNote.Theme));
            }
        }
        return new PrepSheetEntry(appointment.ScheduledAt, appointment.CustomerName, appointment.Theme, appointment.Notes,
            matchNote.Length == 0, matchNote, facts);
    }
}
