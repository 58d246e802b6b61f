/*
 * Writes the reading as an office text file: RTF for Word (Japanese as \uN? escapes, so the file
 * itself is plain ASCII), a printable HTML page (escaped, A4 print styles) or UTF-8 plain text.
 * Every format holds the same parts in the same order: the title, the customer, theme, rule set
 * and date, the reading's 【見出し】 sections, the summary rows by group, the practitioner's
 * disclaimer and brand.
 */
using System.Net;
using System.Text;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using NumerologyPro.Application.Readings;

namespace NumerologyPro.Application.Operations;

/// <summary>テキスト書き出しの形式（Word 向け RTF・印刷用 HTML・プレーンテキスト）。</summary>
public enum TextReportFormat
{
    Rtf,
    /// <summary>
    /// Written as UTF-8 with no BOM: new UTF8Encoding(false) gives an empty preamble, and the page
    /// declares its charset in a meta tag.
    /// </summary>
    HtmlPrint,
    /// <summary>
    /// Written as UTF-8 with a three-byte BOM and CRLF line ends.
    /// </summary>
    PlainText
}

/// <summary>
/// Profile may be null, and Export then uses NumerologyBranding.DefaultProfile; Lines are grouped
/// by Group for the summary tables.
/// </summary>
public sealed record TextReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string BodyText,
    IReadOnlyList<ReadingLineDto> Lines,
    string OutputDirectory,
    TextReportFormat Format,
    PractitionerProfile? Profile = null);

/// <summary>OutputPath is empty when nothing was written; Message then says why.</summary>
public sealed record TextReportExportResult(string OutputPath, long BytesWritten, string Message);

public interface ITextReportExporter
{
    TextReportExportResult Export(TextReportExportRequest request);
}

public sealed class TextReportExporter : ITextReportExporter
{
    private const string Title = "数秘術 鑑定書";

    public TextReportExportResult Export(TextReportExportRequest request)
    {
        // An enum value outside the three names, for example one cast from an int, gives empty
        // strings here and is turned away just below.
        var (extension, label) = request.Format switch
        {
            TextReportFormat.Rtf => ("rtf", "RTF（Word）"),
            TextReportFormat.HtmlPrint => ("html", "印刷用HTML"),
            TextReportFormat.PlainText => ("txt", "テキスト"),
            _ => ("", "")
        };
        // No file is written in this case, and the result carries an empty path, zero bytes and
        // the reason.
        if (extension.Length == 0)
        {
            return new TextReportExportResult("", 0, $"未対応の書き出し形式です: {request.Format}");
        }

        var profile = request.Profile ?? NumerologyBranding.DefaultProfile;
        // The same four rows, in this order, feed all three writers; the date is the local clock
        // at the moment of export.
        var meta = new (string Key, string Value)[]
        {
            ("お名前", request.CustomerName + " 様"),
            ("鑑定テーマ", request.Theme),
            ("使用流派", request.RuleSetName),
            ("作成日", DateTime.Now.ToString("yyyy年M月d日")),
        };
        // When Split yields no sections but the body has text, the whole trimmed body becomes one
        // section with an empty heading, which every writer prints without a heading line.
        var sections = ReadingTextSections.Split(request.BodyText ?? "").ToList();
        if (sections.Count == 0 && !string.IsNullOrWhiteSpace(request.BodyText)) sections.Add(("", request.BodyText.Trim()));
        // GroupBy keeps groups in the order each group's first line appears, and keeps lines
        // within a group in input order.
        var groups = request.Lines.GroupBy(l => l.Group).ToList();

        var content = request.Format switch
        {
            TextReportFormat.Rtf => Rtf(meta, sections, groups, profile),
            TextReportFormat.HtmlPrint => Html(meta, sections, groups, profile),
            _ => Plain(meta, sections, groups, profile)
        };

        Directory.CreateDirectory(request.OutputDirectory);
        // The timestamp goes down to the second, and the whole name passes through
        // MakeSafeFileName before it is joined to the folder.
        var path = Path.Combine(request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_鑑定書.{extension}"));
        // RTF is pure ASCII; the text file carries a BOM so that Windows editors read it as UTF-8.
        var bytes = request.Format == TextReportFormat.Rtf
            ? Encoding.ASCII.GetBytes(content)
            : new UTF8Encoding(request.Format == TextReportFormat.PlainText).GetPreamble().Concat(Encoding.UTF8.GetBytes(content)).ToArray();
        // BytesWritten counts the BOM too, so a plain-text file reports three bytes more than its
        // text alone.
        File.WriteAllBytes(path, bytes);
        return new TextReportExportResult(path, bytes.Length, $"{label}形式で鑑定書を書き出しました。");
    }

    /// <summary>
    /// Every line ends in CRLF. Body breaks are first collapsed to LF and then expanded, so
    /// "a\r\nb\nc" becomes "a\r\nb\r\nc" rather than gaining a doubled CR.
    /// </summary>
    private static string Plain(IReadOnlyList<(string Key, string Value)> meta, List<(string Heading, string Body)> sections,
        List<IGrouping<string, ReadingLineDto>> groups, PractitionerProfile profile)
    {
        var sb = new StringBuilder();
        sb.Append(Title).Append("\r\n").Append(new string('=', 30)).Append("\r\n");
        foreach (var (key, value) in meta) sb.Append($"{key}：{value}\r\n");
        foreach (var (heading, body) in sections)
        {
            sb.Append("\r\n");
            if (heading.Length > 0) sb.Append(heading).Append("\r\n");
            sb.Append(body.Replace("\r\n", "\n").Replace("\n", "\r\n")).Append("\r\n");
        }
        foreach (var group in groups)
        {
            sb.Append($"\r\n■ {group.Key}\r\n");
            // The note is added in full-width parentheses only when it is not blank, for example
            // "・ライフパス：7（探究）".
            foreach (var l in group) sb.Append($"・{l.Label}：{l.Value}" + (string.IsNullOrWhiteSpace(l.Note) ? "" : $"（{l.Note}）") + "\r\n");
        }
        sb.Append("\r\n").Append(new string('-', 30)).Append("\r\n")
            .Append(profile.Disclaimer.Replace("\n", "\r\n")).Append("\r\n").Append(profile.Brand).Append("\r\n");
        return sb.ToString();
    }

    private static string Html(IReadOnlyList<(string Key, string Value)> meta, List<(string Heading, string Body)> sections,
        List<IGrouping<string, ReadingLineDto>> groups, PractitionerProfile profile)
    {
        // Encoding runs before the <br> insertion, so the inserted tags survive while any markup
        // in the data is escaped; null becomes an empty string.
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "").Replace("\n", "<br>");
        var sb = new StringBuilder();
        sb.Append($"<!DOCTYPE html>\n<html lang=\"ja\">\n<head>\n<meta charset=\"utf-8\">\n<title>{E(Title)}</title>\n<style>\n")
            .Append("@page { size: A4; margin: 18mm; }\n")
            .Append("body { font-family: \"Yu Mincho\", \"Hiragino Mincho ProN\", \"Noto Serif CJK JP\", serif; color: #1E1E24; line-height: 1.8; max-width: 180mm; margin: auto; }\n")
            .Append("h1 { color: #1F2F55; border-bottom: 2px solid #A8843A; } h2 { color: #1F2F55; font-size: 1.1em; border-bottom: 1px solid #D8CFBD; break-after: avoid; }\n")
            .Append("table { border-collapse: collapse; width: 100%; margin: 0.5em 0; } th, td { border: 1px solid #D8CFBD; padding: 4px 8px; text-align: left; vertical-align: top; }\n")
            .Append("th { background: #F6F1E6; } tr { break-inside: avoid; } .note { color: #5B5666; font-size: 0.9em; }\n")
            .Append("</style>\n</head>\n<body>\n")
            .Append($"<h1>{E(Title)}</h1>\n<table>\n");
        foreach (var (key, value) in meta) sb.Append($"<tr><th>{E(key)}</th><td>{E(value)}</td></tr>\n");
        sb.Append("</table>\n");
        foreach (var (heading, body) in sections)
        {
            if (heading.Length > 0) sb.Append($"<h2>{E(heading)}</h2>\n");
            // CRLF is normalised first so that no stray CR remains beside each <br>.
            sb.Append($"<p>{E(body.Replace("\r\n", "\n"))}</p>\n");
        }
        foreach (var group in groups)
        {
            // Each group gets its own three-column table; an empty note leaves an empty cell.
            sb.Append($"<h2>{E(group.Key)}</h2>\n<table>\n<tr><th>項目</th><th>結果</th><th>意味・補足</th></tr>\n");
            foreach (var l in group) sb.Append($"<tr><td>{E(l.Label)}</td><td>{E(l.Value)}</td><td class=\"note\">{E(l.Note)}</td></tr>\n");
            sb.Append("</table>\n");
        }
        sb.Append($"<p class=\"note\">{E(profile.Disclaimer)}</p>\n<p style=\"text-align:right\">{E(profile.Brand)}</p>\n</body>\n</html>\n");
        return sb.ToString();
    }

    private static string Rtf(IReadOnlyList<(string Key, string Value)> meta, List<(string Heading, string Body)> sections,
        List<IGrouping<string, ReadingLineDto>> groups, PractitionerProfile profile)
    {
        var sb = new StringBuilder();
        // Colour-table entry 1 (31, 47, 85) is the same navy as #1F2F55 in the HTML version; \cf1
        // applies it to the headings.
        sb.Append(@"{\rtf1\ansi\ansicpg932\deff0\deflang1041{\fonttbl{\f0\fnil\fcharset128 ")
            .Append(R("游明朝")).Append(@";}}{\colortbl;\red31\green47\blue85;}").Append("\r\n")
            .Append(@"\paperw11906\paperh16838\margl1134\margr1134\margt1134\margb1134\uc1\f0\fs22").Append("\r\n");
        // \fs36 is in half-points, so the centred title is 18 pt bold.
        sb.Append(@"{\pard\qc\b\cf1\fs36 ").Append(R(Title)).Append(@"\par}").Append("\r\n");
        foreach (var (key, value) in meta) sb.Append(@"{\pard ").Append(R($"{key}：{value}")).Append(@"\par}").Append("\r\n");
        foreach (var (heading, body) in sections)
        {
            if (heading.Length > 0) sb.Append(@"{\pard\sb240\b\cf1\fs26 ").Append(R(heading)).Append(@"\par}").Append("\r\n");
            // \sl360\slmult1 sets 1.5 line spacing (360 / 240) for the body paragraphs.
            sb.Append(@"{\pard\sl360\slmult1 ").Append(R(body)).Append(@"\par}").Append("\r\n");
        }
        foreach (var group in groups)
        {
            sb.Append(@"{\pard\sb240\b\cf1\fs26 ").Append(R("■ " + group.Key)).Append(@"\par}").Append("\r\n");
            foreach (var l in group)
            {
                sb.Append(@"{\pard ").Append(R($"・{l.Label}：{l.Value}" + (string.IsNullOrWhiteSpace(l.Note) ? "" : $"（{l.Note}）"))).Append(@"\par}").Append("\r\n");
            }
        }
        sb.Append(@"{\pard\sb360\fs18 ").Append(R(profile.Disclaimer)).Append(@"\par}").Append("\r\n")
            .Append(@"{\pard\qr ").Append(R(profile.Brand)).Append(@"\par}").Append("\r\n}");
        return sb.ToString();
    }

    /// <summary>
    /// RTF text: \ { } escaped, line breaks as \line, every non-ASCII UTF-16 unit as \uN? with N
    /// signed (a surrogate pair gives two escapes, as Word writes them).
    /// </summary>
    private static string R(string? text)
    {
        var sb = new StringBuilder();
        // CRLF is collapsed to LF first so that each break yields exactly one \line.
        foreach (var c in (text ?? "").Replace("\r\n", "\n"))
        {
            if (c is '\\' or '{' or '}') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append(@"\line ");
            else if (c == '\t') sb.Append(@"\tab ");
            else if (c < 0x20) continue;
            else if (c < 0x80) sb.Append(c);
            else sb.Append(@"\u").Append((short)c).Append('?');
        }
        return sb.ToString();
    }
}
