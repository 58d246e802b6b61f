/*
 * The text exporter and the JSON stores App registers, on made-up input the command-line modes
 * cannot give (text to escape, notes edited and deleted, unknown formats, missing and damaged
 * files), the output read back; everything under a temporary folder.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Tests;

/// <summary>
/// Exercises the text report exporter and the JSON note and template stores directly, each test
/// writing under a fresh temporary folder that Dispose deletes with its contents. The report test
/// exports one request as RTF, printable HTML and plain text and reads each file back to check
/// encoding and escaping. The note test edits through one store, then opens a second store on the
/// same path, so only what reached disk is seen. The last two tests check refused requests and
/// missing or damaged files, asserting that nothing is created or overwritten.
/// </summary>
public sealed class ExportTests : IDisposable
{
    private static readonly BirthProfile Taro = new("掲示 太郎", "けいじ たろう", "KEIJI TARO", "", new(1990, 5, 12), Gender.Male);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and the random
    /// suffix keeps runs apart.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("np-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Out(string name) => Path.Combine(_dir, name);

    [Fact]
    public void Text_report_is_written_as_rtf_printable_html_and_plain_text()
    {
        var lines = new List<ReadingLineDto> { new("コアナンバー", "ライフパス", "27/9", "探究と完成") };
        const string body = "【総合所見（総合鑑定）】\n鑑定の本文です。\n【むすび】\n<ご縁> & {感謝}";
        // Every format writes into the same Out("text") folder. BytesWritten must equal the real
        // file size, and the whole file is returned as text for the checks that follow.
        string Export(TextReportFormat format, out TextReportExportResult r)
        {
            r = new TextReportExporter().Export(new TextReportExportRequest(Taro.DisplayName, "総合鑑定", "ピタゴラス式標準", body, lines, Out("text"), format));
            Assert.Equal(new FileInfo(r.OutputPath).Length, r.BytesWritten);
            return File.ReadAllText(r.OutputPath);
        }

        // RTF (--format rtf, the shell's "rtf"): ASCII only; 掲 U+63B2 = \u25522?, 鑑 U+9451 = \u-27567? (signed).
        var rtf = Export(TextReportFormat.Rtf, out var rtfResult);
        Assert.StartsWith(@"{\rtf1\ansi", rtf);
        Assert.All(File.ReadAllBytes(rtfResult.OutputPath), b => Assert.True(b < 0x80));
        Assert.Contains(@"\u25522?", rtf);
        Assert.Contains(@"\u-27567?", rtf);
        // This counts braces that have no backslash before them. The group openers and closers
        // must balance even though the body holds literal braces, which therefore have to be
        // escaped.
        Assert.Equal(Regex.Matches(rtf, @"(?<!\\)\{").Count, Regex.Matches(rtf, @"(?<!\\)\}").Count);
        var decoded = Regex.Replace(rtf, @"\\u(-?\d+)\?", m => ((char)(short)int.Parse(m.Groups[1].Value)).ToString());
        Assert.Contains("お名前：掲示 太郎 様", decoded);
        // Once the escapes are decoded, the angle brackets and ampersand stay literal, while the
        // braces keep their RTF backslashes.
        Assert.Contains(@"<ご縁> & \{感謝\}", decoded);
        Assert.Contains("・ライフパス：27/9（探究と完成）", decoded);

        // Printable HTML (App's default): escaped text, A4 page rule.
        var html = Export(TextReportFormat.HtmlPrint, out _);
        Assert.Contains("@page { size: A4;", html);
        // HTML escapes <, > and &, but leaves the braces untouched.
        Assert.Contains("&lt;ご縁&gt; &amp; {感謝}", html);
        Assert.Contains("<td>ライフパス</td><td>27/9</td>", html);

        // Plain text (the shell's other choice): UTF-8 with BOM, CRLF lines.
        var plain = Export(TextReportFormat.PlainText, out var plainResult);
        // The slice [..3] takes the first three bytes of the file, which must be the UTF-8 byte
        // order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(plainResult.OutputPath)[..3]);
        Assert.Contains("お名前：掲示 太郎 様\r\n鑑定テーマ：総合鑑定\r\n", plain);
        Assert.EndsWith(NumerologyBranding.DefaultProfile.Brand + "\r\n", plain);
    }

    [Fact]
    public void Cockpit_and_customer_notes_are_saved_edited_deleted_and_read_back()
    {
        // The notes subfolder does not exist yet, so the first write has to create it.
        var path = Out("notes/cockpit-notes.json");
        var cockpit = new JsonCockpitNoteStore(path);
        var at = new DateTimeOffset(2025, 3, 20, 10, 0, 0, TimeSpan.FromHours(9));
        cockpit.Append("C1", new(at, "恋愛", 125, "一", "N-1"));
        cockpit.Append("C1", new(at.AddMinutes(5), "仕事", 300, "二", "N-2"));
        cockpit.Append("C2", new(at, "総合鑑定", 0, "別", "N-3"));
        // Update finds the entry by its id N-1 and replaces the whole entry, theme and text
        // included.
        cockpit.Update("C1", new(at, "結婚", 125, "書き直し", "N-1"));
        cockpit.Delete("C1", "N-2");

        // A second store on the same path proves the edits reached the file and not only memory.
        var reread = new JsonCockpitNoteStore(path);
        Assert.Equal(new[] { new CockpitNoteEntry(at, "結婚", 125, "書き直し", "N-1") }, reread.Load("C1"));
        Assert.Equal("別", Assert.Single(reread.Load("C2")).Text);
        // Client C2 holds no N-9, so Update throws KeyNotFoundException instead of adding the
        // entry.
        Assert.Throws<KeyNotFoundException>(() => reread.Update("C2", new(at, "", 0, "x", "N-9")));

        var notesPath = Out("customer-notes.json");
        var notes = new JsonCustomerNoteStore(notesPath);
        notes.Save("C1", "初回");
        notes.Save("C1", "書き直し");
        notes.Save("C2", "消す");
        // Saving an empty text removes C2's key from the file, so the keys end as only C1. Load on
        // C2 still answers with an empty string.
        notes.Save("C2", "");
        Assert.Equal("書き直し", new JsonCustomerNoteStore(notesPath).Load("C1"));
        Assert.Equal("", new JsonCustomerNoteStore(notesPath).Load("C2"));
        Assert.Equal(new[] { "C1" }, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(notesPath))!.Keys);
    }

    [Fact]
    public void Unknown_format_and_category_are_refused_without_output()
    {
        // Casting 9 to the enum gives a value outside the defined formats. The exporter answers
        // with an empty path, zero bytes and a message instead of throwing.
        var r = new TextReportExporter().Export(new TextReportExportRequest("A", "総合", "標準", "本文", [], Out("bad"), (TextReportFormat)9));
        Assert.Equal(("", 0L), (r.OutputPath, r.BytesWritten));
        Assert.Equal("未対応の書き出し形式です: 9", r.Message);
        Assert.False(Directory.Exists(Out("bad")));
        // The strict builder refuses the unknown category id "fortune" with an ArgumentException.
        Assert.Throws<ArgumentException>(() => MailDraftBuilder.Build("【総合所見】\n本文。", "fortune", 1600));
        // App's loose reading of --theme falls back to 総合 instead.
        Assert.Equal("general", MailDraftBuilder.ResolveCategoryFromLoose("占星術").Id);
    }

    [Fact]
    public void Missing_json_files_read_as_empty_and_a_damaged_one_is_not_overwritten()
    {
        // Stores on paths under a folder that does not exist read as empty, and reading does not
        // create that folder.
        Assert.Empty(new JsonCockpitNoteStore(Out("none/a.json")).Load("C1"));
        Assert.Equal("", new JsonCustomerNoteStore(Out("none/b.json")).Load("C1"));
        Assert.Equal(new MailTemplateSet(), new JsonMailTemplateStore(Out("none/c.json")).Load());
        Assert.False(Directory.Exists(Out("none")));

        var damaged = Out("cockpit-notes.json");
        File.WriteAllText(damaged, "{ \"C1\": [ {");
        var store = new JsonCockpitNoteStore(damaged);
        // Append has to parse the existing file first, so the truncated JSON makes it throw. The
        // next assertion shows the file still holds exactly what was written.
        Assert.ThrowsAny<JsonException>(() => store.Append("C1", new(DateTimeOffset.Now, "", 0, "x", "N-1")));
        Assert.Equal("{ \"C1\": [ {", File.ReadAllText(damaged));
    }
}
