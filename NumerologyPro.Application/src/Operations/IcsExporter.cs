/*
 * Writes the appointments of a date span as an iCalendar file (RFC 5545) that calendar programs
 * import: one VEVENT per appointment whose local date falls in [FromDate, FromDate + Days), with
 * a stable UID from the appointment id, times in UTC, and a one-hour slot (appointments carry no
 * length). Lines end in CRLF and are folded at 75 octets without splitting a UTF-8 character;
 * TEXT values escape backslash, semicolon, comma and line breaks. A span without appointments
 * writes nothing and says so.
 */
using System.Globalization;
using System.Text;
using FortuneKit.Application.Practice;

namespace NumerologyPro.Application.Operations;

public sealed record IcsExportRequest(IReadOnlyList<AppointmentDto> Appointments, DateOnly FromDate, int Days, string OutputDirectory);

/// <summary>OutputPath is empty when nothing was written; Message then says why.</summary>
public sealed record IcsExportResult(string OutputPath, int EventCount, string Message);

public interface IIcsExporter
{
    IcsExportResult Export(IcsExportRequest request);
}

public sealed class IcsExporter : IIcsExporter
{
    private static readonly TimeSpan SlotLength = TimeSpan.FromHours(1);

    public IcsExportResult Export(IcsExportRequest request)
    {
        var days = Math.Max(request.Days, 1);
        var to = request.FromDate.AddDays(days);
        var span = $"{request.FromDate:yyyy/MM/dd}から{days}日間";
        var events = request.Appointments
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) is var d && d >= request.FromDate && d < to)
            .OrderBy(a => a.ScheduledAt)
            .ToList();
        if (events.Count == 0)
        {
            return new IcsExportResult("", 0, $"{span}に書き出す予約がありません。");
        }

        var lines = new List<string> { "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//NumerologyPro//Appointments//JA", "CALSCALE:GREGORIAN", "METHOD:PUBLISH" };
        var stamp = Utc(DateTimeOffset.UtcNow);
        foreach (var a in events)
        {
            var description = $"テーマ: {a.Theme}\n料金: {a.Fee:N0}円\n状態: {a.Status}" + (string.IsNullOrWhiteSpace(a.Notes) ? "" : $"\nメモ: {a.Notes}");
            lines.AddRange(
            [
                "BEGIN:VEVENT",
                $"UID:{a.AppointmentId}@numerology-pro",
                $"DTSTAMP:{stamp}",
                $"DTSTART:{Utc(a.ScheduledAt)}",
                $"DTEND:{Utc(a.ScheduledAt + SlotLength)}",
                "SUMMARY:" + Text($"{a.CustomerName} 様 鑑定" + (string.IsNullOrWhiteSpace(a.Theme) ? "" : $"（{a.Theme}）")),
                "DESCRIPTION:" + Text(description),
                "END:VEVENT",
            ]);
        }
        lines.Add("END:VCALENDAR");

        Directory.CreateDirectory(request.OutputDirectory);
        var path = Path.Combine(request.OutputDirectory, $"appointments_{request.FromDate:yyyyMMdd}_{days}days.ics");
        File.WriteAllText(path, string.Concat(lines.Select(l => Fold(l) + "\r\n")), new UTF8Encoding(false));
        return new IcsExportResult(path, events.Count, $"{span}の予約{events.Count}件をカレンダー（.ics）に書き出しました。");
    }

    private static string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>RFC 5545 §3.3.11 TEXT: \ ; , escaped and line breaks written as \n.</summary>
    private static string Text(string value) =>
        value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");

    /// <summary>
    /// RFC 5545 §3.1: at most 75 octets a line; a continuation line starts with one space, which
    /// counts against its 75. Whole characters (surrogate pairs included) are kept together.
    /// </summary>
    private static string Fold(string line)
    {
        var sb = new StringBuilder();
        var octets = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            var size = rune.Utf8SequenceLength;
            if (octets + size > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }
            sb.Append(rune.ToString());
            octets += size;
        }
        return sb.ToString();
    }
}
