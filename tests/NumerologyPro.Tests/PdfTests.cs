/*
 * The reading report's PDF exporter on requests the command-line modes cannot make (each kind with
 * chart SVGs carrying marker texts that must reach the page, the premium themes, the trial marks, a
 * saved layout) and the exporters' error paths; the other exporters run through App's modes in
 * AppModeTests. Charts from the real engine and rule-set catalog for 掲示 太郎 / KEIJI TARO /
 * 1990-05-12, reading texts from the real generators, output to a temporary folder, each written PDF
 * read back with PdfPig.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Pdf;
using NumerologyPro.Rulesets;
using NumerologyPro.Text;
using SkiaSharp;
using UglyToad.PdfPig;

namespace NumerologyPro.Tests;

/// <summary>
/// SampleRequest builds a request of any kind from one real chart, the shared reading lines and
/// SVGs whose only text is a marker. Pages reads a written PDF back as whitespace-free text per
/// page, so markers and headings can be searched for. The theory checks each kind's file name,
/// cover, a heading of its own, the final むすび page, the page footers, and which markers and
/// calendar appear. The other tests compare PNG previews with a written PDF and theme colours,
/// check trial stamps and a saved chapter layout, and check exporters that must refuse before
/// writing anything.
/// </summary>
[Collection("app")] // the reading texts follow PremiumReadingLibrary.Enabled, which App's start sets
public sealed class PdfTests : IDisposable
{
    private static readonly BirthProfile Taro = new("掲示 太郎", "けいじ たろう", "KEIJI TARO", "", new(1990, 5, 12), Gender.Male);
    private static readonly BirthProfile Hanako = new("掲示 花子", "けいじ はなこ", "HANAKO", "", new(1990, 8, 10), Gender.Female);
    private static readonly PractitionerProfile Profile = NumerologyBranding.DefaultProfile;

    /// <summary>
    /// This per-instance folder also holds the user rule-set file and every exported PDF.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("numpro-pdf-").FullName;
    private readonly NumerologyCalculationEngine _engine = new();
    private readonly DefaultRuleSetCatalog _catalog;
    private readonly ExecuteReadingUseCase _reading;

    public PdfTests()
    {
        // The catalog and the reading use case share one user rule-set store, and its file lies in
        // the test's temporary folder.
        var store = new JsonUserRuleSetStore(Path.Combine(_dir, "user-ruleset.json"));
        _catalog = new DefaultRuleSetCatalog(store);
        _reading = new ExecuteReadingUseCase(_catalog, store, _engine, new ProfessionalReadingTextGenerator());
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// This creates the subfolder if it is missing and returns its full path, so each export can
    /// write to a folder of its own.
    /// </summary>
    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    /// <summary>Each page's text with spaces removed, so wrapped or spaced words still match.</summary>
    internal static string[] Pages(string path)
    {
        using var pdf = PdfDocument.Open(path);
        // Whitespace is dropped from each page's text, which is why the expected strings in the
        // tests have no spaces, such as 掲示太郎様.
        return pdf.GetPages().Select(p => string.Concat(p.Text.Where(c => !char.IsWhiteSpace(c)))).ToArray();
    }

    /// <summary>
    /// Each image is a filled circle plus one text element holding the marker, so finding the
    /// marker in a page's text shows that this image was drawn there.
    /// </summary>
    private static string Svg(string marker) =>
        $"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 200 80'><circle cx='40' cy='40' r='30' fill='#1F2F55'/>" +
        $"<text x='80' y='45' font-family='sans-serif' font-size='14'>{marker}</text></svg>";

    /// <summary>
    /// These rows span the input section, core numbers, yearly and monthly cycles, pinnacles,
    /// essence, the calculation guide and the lifetime tables.
    /// </summary>
    private static readonly ReadingLineDto[] Lines =
    [
        new("入力", "生年月日", "1990年5月12日", "西暦8桁を合算"),
        new("コアナンバー", "ライフパス", "27/9", "奉仕・完成・人道性"),
        new("年運", "2026年", "9", "締めくくりの年"),
        new("月運", "2026年3月", "12/3", "発信の月"),
        new("ピナクル", "第2期", "4", "基盤づくり"),
        new("エッセンス", "36歳", "5", "変化"),
        new("計算ガイド", "ライフパス", "全桁合算", "1+9+9+0+5+1+2 = 27 → 9"),
        new("人生周期概要", "ライフパス", "27/9", "完成へ向かう一生"),
        new("生涯ピナクル総覧", "0〜27歳", "8", "達成"),
        new("生涯ピナクル年運", "0〜27歳｜20", "2010年", "PY 5"),
        new("生涯エッセンス年表", "30", "2020年・5", "K"),
        new("生涯ピナクル深読み", "第1期", "8", "実務で力をつける時期"),
    ];

    private ReportExportRequest SampleRequest(ReportExportKind kind, string dir, bool trial = false, string? themeId = null)
    {
        // The reference date 2026-03-01 fixes the personal cycles that the report shows.
        var chart = _reading.ComputeChart(Taro, "STANDARD_JP", new DateOnly(2026, 3, 1));
        // Compatibility requests carry the joint name and the compatibility reading, with no SVGs
        // and no calendar. Every other kind gets the single-chart reading, eight marker SVGs
        // numbered 0 to 7 and a calendar SVG.
        if (kind == ReportExportKind.Compatibility)
        {
            var chartB = _reading.ComputeChart(Hanako, "STANDARD_JP", new DateOnly(2026, 3, 1));
            var compat = CompatibilityAnalyzer.Analyze(chart, chartB);
            var text = new CompatibilityReadingTextGenerator().Generate(chart, chartB, compat);
            return new ReportExportRequest("掲示 太郎様＆掲示 花子様", "相性鑑定", "ピタゴラス式標準", text, Lines, dir, kind, Profile,
                null, trial, null, null, null, themeId);
        }
        var reading = new ProfessionalReadingTextGenerator().Generate(chart, "総合").DeliveryText;
        var days = LuckyDayCalculator.ForMonth(_engine, chart, 2026, 3);
        // The calendar marker is CAL- plus the number of days returned for March 2026, which is
        // 31; the theory looks for CAL-31.
        var calendar = Svg("CAL-" + days.Count);
        return new ReportExportRequest("掲示 太郎", "総合鑑定", "ピタゴラス式標準", reading, Lines, dir, kind, Profile,
            Enumerable.Range(0, 8).Select(i => Svg("SVG-" + i)).ToList(), trial, calendar, "2026年3月の日運カレンダー（パーソナルデー）",
            null, themeId);
    }

    [Theory]
    [InlineData(ReportExportKind.Natal, "標準版鑑定書", "標準版総合鑑定", "ナンバーマップ")]
    [InlineData(ReportExportKind.Summary, "要約版鑑定書", "要約版鑑定書", "本質と活かし方")]
    [InlineData(ReportExportKind.Annual, "年運レポート", "年運レポート", "エッセンス＆トランジット年表")]
    [InlineData(ReportExportKind.Compatibility, "相性鑑定書", "相性鑑定書", "相性の読み解き")]
    [InlineData(ReportExportKind.Lifetime, "一生鑑定書", "一生鑑定書生涯サイクル全展開", "エッセンス年表（0〜100歳）")]
    public async Task Sample_pdf_of_each_kind_holds_cover_name_and_its_own_chapters(ReportExportKind kind, string label, string cover, string heading)
    {
        var dir = Dir(kind.ToString());
        var result = await new NumerologyPdfReportExporter().ExportAsync(SampleRequest(kind, dir));

        // The file name starts with the request's display name and an underscore, so the
        // compatibility file keeps the full joint name.
        Assert.StartsWith(Path.Combine(dir, kind == ReportExportKind.Compatibility ? "掲示 太郎様＆掲示 花子様_" : "掲示 太郎_"), result.OutputPath);
        Assert.EndsWith($"_{label}.pdf", result.OutputPath);
        Assert.Equal(new FileInfo(result.OutputPath).Length, result.BytesWritten);
        Assert.Equal(label + "（PDF）を作成しました。", result.Message);
        var pages = Pages(result.OutputPath);
        // The cover adds 様 after the name, so the compatibility name, which already ends in 様,
        // shows it twice.
        Assert.Contains(kind == ReportExportKind.Compatibility ? "掲示太郎様＆掲示花子様様" : "掲示太郎様", pages[0]);
        Assert.Contains(cover, pages[0]);
        Assert.Contains(pages, p => p.Contains(heading));
        Assert.StartsWith("むすび", pages[^1]);
        // The cover is skipped. Every later page ends with its number and the total, so page 3 of
        // 12 ends in 3/12 once spaces are stripped.
        for (var i = 1; i < pages.Length; i++) Assert.EndsWith($"{i + 1}/{pages.Length}", pages[i]); // footer "n / N"

        // This counts the pages that show marker SVG-0; the switch below expects it only for natal
        // and lifetime, on exactly one page.
        var drawn = pages.Count(p => p.Contains("SVG-0"));
        var calendar = pages.Any(p => p.Contains("2026年3月の日運カレンダー") && p.Contains("CAL-31"));
        switch (kind)
        {
            case ReportExportKind.Natal or ReportExportKind.Lifetime:
                Assert.Equal(1, drawn); // the core-number board, from SVG 0
                Assert.True(calendar);
                Assert.Contains(pages, p => p.Contains("SVG-7")); // the number wheel
                break;
            case ReportExportKind.Annual:
                Assert.True(calendar);
                Assert.Contains(pages, p => p.Contains("SVG-6") && p.Contains("エッセンス＆トランジット年表"));
                break;
            default:
                Assert.Equal(0, drawn);
                Assert.False(calendar);
                break;
        }
    }

    [Fact]
    public async Task Preview_pages_are_the_pdf_pages_as_png_and_a_premium_theme_recolours_them()
    {
        var exporter = new NumerologyPdfReportExporter();
        // One themed PDF is written only to count its pages. Then two previews, classic and
        // shinkai-navy, are rendered with the temporary folder's root as their folder.
        var written = await exporter.ExportAsync(SampleRequest(ReportExportKind.Summary, Dir("summary"), themeId: "kinari-gold"));
        var classic = await exporter.RenderPagesAsync(SampleRequest(ReportExportKind.Summary, _dir));
        var navy = await exporter.RenderPagesAsync(SampleRequest(ReportExportKind.Summary, _dir, themeId: "shinkai-navy"));

        // The classic preview has as many pages as the written PDF, and the navy theme does not
        // change the count.
        Assert.Equal(Pages(written.OutputPath).Length, classic.Count);
        Assert.Equal(classic.Count, navy.Count);
        // Only the root is searched. The written PDF lies in the summary subfolder, so any PDF
        // found here would have come from a preview.
        Assert.Empty(Directory.GetFiles(_dir, "*.pdf")); // the preview writes no file

        // A4 at 150 dpi; the cover is painted in the theme's cover tint (classic #FBF8F1, shinkai-navy #F3F5FA).
        using var classicCover = SKBitmap.Decode(classic[0]);
        using var navyCover = SKBitmap.Decode(navy[0]);
        // A4 is 210 × 297 mm, which at 150 dpi is about 1240.2 × 1753.9 pixels, so each size may
        // round either way.
        Assert.InRange(classicCover.Width, 1240, 1241);
        Assert.InRange(classicCover.Height, 1754, 1755);
        // Pixel (10, 10) near the corner is sampled as a spot the cover tint alone should cover.
        Assert.Equal(new SKColor(0xFB, 0xF8, 0xF1), classicCover.GetPixel(10, 10));
        Assert.Equal(new SKColor(0xF3, 0xF5, 0xFA), navyCover.GetPixel(10, 10));
    }

    [Fact]
    public async Task Trial_export_marks_every_page_and_every_heading()
    {
        var result = await new NumerologyPdfReportExporter().ExportAsync(SampleRequest(ReportExportKind.Summary, Dir("trial"), trial: true));

        var pages = Pages(result.OutputPath);
        Assert.Contains("体験版SAMPLE", pages[0]); // the stamp on the cover
        Assert.All(pages.Skip(1), p => Assert.Contains("【体験版・SAMPLE】", p)); // heading prefix
        Assert.All(pages.Skip(1), p => Assert.Contains("体験版SAMPLENumerologyPro数秘術鑑定", p)); // footer
    }

    [Fact]
    public async Task Saved_layout_with_an_empty_chapter_list_keeps_every_chapter_and_adds_the_custom_one()
    {
        var layoutPath = Path.Combine(_dir, "report-layout.json");
        // StandardChapters is an empty list, and the lifetime list puts narrative first and turns
        // basic-info off. The spacing in the custom body cannot be checked, because Pages strips
        // all whitespace.
        File.WriteAllText(layoutPath, """
            {"StandardChapters":[],"LifetimeChapters":[{"Key":"narrative","Enabled":true},{"Key":"basic-info","Enabled":false}],
             "CustomChapterTitle":"鑑定士より","CustomChapterBody":"  いつも\r\n\r\nありがとうございます  "}
            """);
        var exporter = new NumerologyPdfReportExporter(new JsonReportLayoutStore(layoutPath));

        var standard = Pages((await exporter.ExportAsync(SampleRequest(ReportExportKind.Natal, Dir("std")))).OutputPath);
        Assert.Contains("基本情報と計算条件", standard[1]); // default order: basic info first
        // The custom chapter falls on the next-to-last page, just before むすび.
        Assert.Contains("鑑定士より", standard[^2]);
        Assert.Contains("いつもありがとうございます", standard[^2]);

        var lifetime = Pages((await exporter.ExportAsync(SampleRequest(ReportExportKind.Lifetime, Dir("life")))).OutputPath);
        Assert.Contains("鑑定本文", lifetime[1]); // narrative moved first
        Assert.DoesNotContain(lifetime, p => p.Contains("基本情報と計算条件")); // hidden
        // A missing layout file loads as null rather than as an empty layout.
        Assert.Null(new JsonReportLayoutStore(Path.Combine(_dir, "missing.json")).Load());
    }

    [Fact]
    public async Task Output_folder_that_cannot_be_created_fails_before_anything_is_written()
    {
        // A plain file sits where the output folder should go, so creating that folder fails with
        // an IOException.
        var blocker = Path.Combine(_dir, "not-a-folder");
        File.WriteAllText(blocker, "");
        // No reference date is given here, unlike in SampleRequest.
        var chart = _reading.ComputeChart(Taro, "STANDARD_JP");

        await Assert.ThrowsAnyAsync<IOException>(() => new NumerologyPdfReportExporter().ExportAsync(SampleRequest(ReportExportKind.Summary, blocker)));
        // The handbook exporter is pointed at a subfolder of the blocking file, which also cannot
        // be created.
        Assert.ThrowsAny<IOException>(() => new KaiunTechoPdfExporter(_engine).Export(new KaiunTechoPdfRequest("掲示 太郎", 2026, chart, Path.Combine(blocker, "sub"), Profile)));
        // An empty rule-set list is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => new RuleSetComparisonPdfExporter().Export(new RuleSetComparisonPdfRequest("掲示 太郎", [], Dir("empty"), Profile)));
        // A request with these two members is refused with an ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => new FamilyMatrixPdfExporter().Export(new FamilyMatrixPdfRequest("ご家族",
            [new("掲示 太郎", chart), new("掲示 花子", chart)], Dir("empty"), Profile)));
        // Neither refused exporter left any file in the empty folder.
        Assert.Empty(Directory.GetFiles(Dir("empty")));
    }
}
