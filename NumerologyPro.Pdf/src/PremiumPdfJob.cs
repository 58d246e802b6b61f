/*
 * What the five premium PDF jobs (diff report, lecturer kit, follow-up centre, prep sheet, mail
 * reading) share: the request check, the output folder, the bundled fonts and the one report
 * context of an export; a plain striped table on the kit's palette; writing the file and reading
 * its size and page count back. Their pages come from the kit's PdfReportComponents like the
 * other exporters'.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using NumerologyPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NumerologyPro.Pdf;

internal static class PremiumPdfJob
{
    private const string FontName = "NumerologyMincho";

    private static readonly string[] BundledFontFiles = ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];

    public static readonly System.Globalization.CultureInfo JaJp = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");

    /// <summary>Checks the folder, creates it, registers the fonts and builds the export's context.</summary>
    /// <exception cref="ArgumentException">The output directory is blank.</exception>
    public static PdfReportContext Begin(string outputDirectory, PractitionerProfile? profile, bool isTrial, string? designThemeId)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(outputDirectory));
        }
        Directory.CreateDirectory(outputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        return new PdfReportContext(profile ?? NumerologyBranding.DefaultProfile, isTrial, FontName,
            NumerologyPremiumDesignThemes.Resolve(designThemeId), "体験版　SAMPLE", "【体験版・SAMPLE】 ");
    }

    /// <summary>Writes "{stem}_{yyyyMMdd_HHmmss}_{title}.pdf" (made safe) and reads size and pages back.</summary>
    public static (string Path, long Bytes, int Pages) Write(Document document, string outputDirectory, string stem, string title)
    {
        var path = Path.Combine(outputDirectory, PdfReportComponents.MakeSafeFileName($"{stem}_{DateTime.Now:yyyyMMdd_HHmmss}_{title}.pdf"));
        document.GeneratePdf(path);
        return (path, new FileInfo(path).Length, PdfPageCounter.Count(path));
    }

    /// <summary>A page of one flowing column under the heading band, with the footer.</summary>
    public static void FlowPage(IDocumentContainer container, PdfReportContext ctx, string title, string? subtitle, Action<ColumnDescriptor> body)
    {
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, subtitle);
                body(column);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>A table with a navy header; a width of 0 is a relative column. Rows are striped.</summary>
    public static void Table(ColumnDescriptor column, PdfReportContext ctx, string[] headers, float[] widths, IEnumerable<string?[]> rows)
    {
        var p = ctx.Palette;
        column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.35f)).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                foreach (var w in widths)
                {
                    if (w > 0) c.ConstantColumn(w);
                    else c.RelativeColumn();
                }
            });
            table.Header(header =>
            {
                foreach (var h in headers)
                {
                    header.Cell().Background(p.Navy).Padding(4).Text(h).FontSize(8.8f).SemiBold().FontColor(Colors.White);
                }
            });
            var i = 0;
            foreach (var row in rows)
            {
                var bg = i++ % 2 == 1 ? p.Washi : "#FFFFFF";
                foreach (var cell in row)
                {
                    table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(cell).FontSize(9);
                }
            }
        });
    }

    /// <summary>A tinted note box.</summary>
    public static void Note(ColumnDescriptor column, PdfReportContext ctx, string text) =>
        column.Item().PaddingTop(8).Background(ctx.Palette.Washi).Border(1).BorderColor(ctx.Palette.Line).Padding(10)
            .Text(text).FontSize(9.6f).LineHeight(1.6f);

    /// <summary>A section caption inside a page.</summary>
    public static void Caption(ColumnDescriptor column, PdfReportContext ctx, string text) =>
        column.Item().PaddingTop(16).BorderBottom(0.7f).BorderColor(ctx.Palette.Gold).PaddingBottom(3)
            .Text(text).FontSize(12).SemiBold().FontColor(ctx.Palette.Navy);

    /// <summary>The profile's disclaimer under its caption, and the brand at the right.</summary>
    public static void Disclaimer(ColumnDescriptor column, PdfReportContext ctx, string? disclaimer = null)
    {
        column.Item().PaddingTop(22).Text("免責事項").FontSize(11).SemiBold().FontColor(ctx.Palette.Enji);
        column.Item().PaddingTop(4).Text(string.IsNullOrWhiteSpace(disclaimer) ? ctx.Profile.Disclaimer : disclaimer).FontSize(9.2f).LineHeight(1.6f);
        column.Item().PaddingTop(18).AlignRight().Text(ctx.Profile.Brand).FontSize(11).SemiBold().FontColor(ctx.Palette.Navy);
    }
}
