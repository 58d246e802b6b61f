/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the page parts the report
 * exporters share. Every page is A4 with one margin, set in the context's font and ink colour; a
 * heading band opens each page's content and a footer (brand, page "n / N", and the trial text on
 * trial copies) closes it. The reading-text pages read the text's 【見出し】 sections; the group
 * table pages read summary rows by group name. A page whose data is absent is left out.
 */
using FortuneKit.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

/// <summary>鑑定書PDFの共通部品（ページ設定・見出し帯・キー値行・表紙・本文・結び・フッター）。</summary>
public static class PdfReportComponents
{
    /// <summary>表紙の文言。Emblem は中央の紋章に入る1文字。</summary>
    public sealed record ClassicCoverContent(string Title, string Tagline, string Emblem, string Subtitle, string Note);

    /// <summary>A4, 40 pt margins, 10 pt text in the context's font and ink colour.</summary>
    public static void ConfigurePage(PageDescriptor page, PdfReportContext ctx)
    {
        page.Size(PageSizes.A4);
        page.Margin(40);
        page.DefaultTextStyle(x => x.FontFamily(ctx.FontName).FontSize(10).FontColor(ctx.Palette.Ink));
    }

    /// <summary>
    /// The heading band: a navy bar beside the title (prefixed with TrialLabel on trial copies) and
    /// the optional subtitle on a washi ground, underlined in gold.
    /// </summary>
    public static void AddHeading(ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null)
    {
        var p = ctx.Palette;
        column.Item().BorderBottom(1.2f).BorderColor(p.Gold).Row(row =>
        {
            row.ConstantItem(6).Background(p.Navy);
            row.RelativeItem().Background(p.Washi).Padding(10).Column(band =>
            {
                band.Item().Text((ctx.IsTrial ? ctx.TrialLabel : "") + title).FontSize(17).Bold().FontColor(p.Navy);
                if (!string.IsNullOrWhiteSpace(subtitle))
                {
                    band.Item().PaddingTop(3).Text(subtitle).FontSize(9.5f).FontColor(p.SubInk);
                }
            });
        });
    }

    /// <summary>Brand (after the trial text on trial copies) on the left, "n / N" on the right.</summary>
    public static void AddFooter(PageDescriptor page, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        page.Footer().PaddingTop(8).DefaultTextStyle(x => x.FontSize(8).FontColor(p.SubInk)).Column(column =>
        {
            column.Item().LineHorizontal(0.6f).LineColor(p.Line);
            column.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem().Text(t =>
                {
                    if (ctx.IsTrial) t.Span(ctx.TrialFooterText + "　").Bold().FontColor(p.Enji);
                    t.Span(ctx.Profile.Brand);
                });
                row.AutoItem().Text(t =>
                {
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        });
    }

    /// <summary>Two cells of a two-column table: the key on washi, the value beside it.</summary>
    public static void AddKeyValueRow(TableDescriptor table, PdfReportContext ctx, string key, string? value)
    {
        var p = ctx.Palette;
        table.Cell().Background(p.Washi).BorderBottom(0.7f).BorderColor(p.Line).Padding(7).Text(key).FontSize(9.5f).SemiBold().FontColor(p.Navy);
        table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(7).Text(value).FontSize(10.5f);
    }

    /// <summary>
    /// The cover: brand, emblem, title, tagline and edition subtitle, then the customer's name with
    /// theme, rule set and date, the trial stamp on trial copies, and the note, inside a double
    /// frame on the theme's cover tint.
    /// </summary>
    public static void AddClassicCoverPage(IDocumentContainer container, PdfReportContext ctx,
        string customerName, string theme, string ruleSetName, ClassicCoverContent content)
    {
        var p = ctx.Palette;
        var frame = string.IsNullOrEmpty(ctx.Theme.BackgroundStroke) ? p.Gold : ctx.Theme.BackgroundStroke;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.PageColor(ctx.Theme.CoverTint);
            page.Content().Border(1.6f).BorderColor(frame).Padding(5).Border(0.6f).BorderColor(frame).Padding(30).Column(column =>
            {
                column.Item().AlignCenter().Text(ctx.Profile.Brand).FontSize(11).FontColor(p.SubInk);
                column.Item().PaddingTop(36).AlignCenter().Width(92).Height(92).Background(p.Navy).Border(2).BorderColor(p.Gold)
                    .PaddingTop(14).AlignCenter().Text(content.Emblem).FontSize(48).Bold().FontColor(p.Gold);
                column.Item().PaddingTop(30).AlignCenter().Text(content.Title).FontSize(26).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(10).AlignCenter().Text(content.Tagline).FontSize(10.5f).FontColor(p.SubInk);
                column.Item().PaddingTop(16).AlignCenter().Text(content.Subtitle).FontSize(14).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(26).AlignCenter().Width(240).LineHorizontal(0.8f).LineColor(p.Gold);
                column.Item().PaddingTop(24).AlignCenter().Text(customerName + "　様").FontSize(24).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(22).AlignCenter().Width(320).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(96);
                        c.RelativeColumn();
                    });
                    AddKeyValueRow(table, ctx, "鑑定テーマ", theme);
                    AddKeyValueRow(table, ctx, "使用流派", ruleSetName);
                    AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                if (ctx.IsTrial)
                {
                    column.Item().PaddingTop(22).AlignCenter().Border(1.5f).BorderColor(p.Enji).Padding(8)
                        .Text(ctx.TrialFooterText).FontSize(18).Bold().FontColor(p.Enji);
                }
                column.Item().PaddingTop(26).AlignCenter().Text(content.Note).FontSize(8.5f).FontColor(p.SubInk);
            });
        });
    }

    /// <summary>
    /// One table page of the summary rows whose group is listed, group by group in the listed
    /// order (each under its own caption when several are listed); no page when none match.
    /// </summary>
    public static void AddGroupTablePage(IDocumentContainer container, PdfReportContext ctx, string title, string subtitle,
        IReadOnlyList<ReadingLineDto> lines, IReadOnlyList<string> groups)
    {
        var p = ctx.Palette;
        var byGroup = groups.Distinct().Select(g => (Group: g, Rows: lines.Where(l => l.Group == g).ToList()))
            .Where(g => g.Rows.Count > 0).ToList();
        if (byGroup.Count == 0) return;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                foreach (var (group, rows) in byGroup)
                {
                    if (groups.Count > 1)
                    {
                        column.Item().PaddingTop(14).Text(group).FontSize(11.5f).SemiBold().FontColor(p.Navy);
                    }
                    column.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(140);
                            c.ConstantColumn(100);
                            c.RelativeColumn();
                        });
                        table.Header(header =>
                        {
                            foreach (var h in new[] { "項目", "結果", "意味・補足" })
                            {
                                header.Cell().Background(p.Navy).Padding(5).Text(h).FontSize(9).SemiBold().FontColor(Colors.White);
                            }
                        });
                        for (var i = 0; i < rows.Count; i++)
                        {
                            var bg = ctx.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(rows[i].Label).FontSize(9.3f);
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(rows[i].Value).FontSize(10).SemiBold().FontColor(p.Navy);
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(rows[i].Note).FontSize(8.8f).FontColor(p.SubInk).LineHeight(1.45f);
                        }
                    });
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The reading text's 【見出し】 sections under one heading band, flowing over as many pages as
    /// they need. With a section list, only sections whose heading starts with a listed name are
    /// shown, in text order; no page when nothing is left to show.
    /// </summary>
    public static void AddReadingNarrativePages(IDocumentContainer container, PdfReportContext ctx,
        string readingText, string title, string subtitle, IReadOnlyList<string>? sections = null)
    {
        var p = ctx.Palette;
        var shown = Sections(readingText)
            .Where(s => sections is null || sections.Any(name => s.Heading.StartsWith(name, StringComparison.Ordinal)))
            .Where(s => s.Body.Length > 0).ToList();
        if (shown.Count == 0) return;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                foreach (var (heading, body) in shown)
                {
                    if (heading.Length > 0)
                    {
                        column.Item().PaddingTop(16).BorderBottom(0.7f).BorderColor(p.Gold).PaddingBottom(3)
                            .Text("◆ " + heading).FontSize(12).SemiBold().FontColor(p.Navy);
                    }
                    column.Item().PaddingTop(7).Text(body).FontSize(10.2f).LineHeight(1.7f);
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The closing page: the reading's summary section (the first whose heading starts with
    /// summaryHeading), the profile's disclaimer and the practitioner's brand.
    /// </summary>
    public static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string readingText, string summaryHeading)
    {
        var p = ctx.Palette;
        var summary = Sections(readingText).FirstOrDefault(s => s.Heading.StartsWith(summaryHeading, StringComparison.Ordinal)).Body;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "むすび", "鑑定のまとめとご利用にあたって");
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    column.Item().PaddingTop(16).Text(summaryHeading).FontSize(12).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                        .Text(summary).FontSize(10.2f).LineHeight(1.7f);
                }
                column.Item().PaddingTop(22).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer).FontSize(9.5f).LineHeight(1.6f);
                column.Item().PaddingTop(30).AlignRight().Text(ctx.Profile.Brand).FontSize(12).SemiBold().FontColor(p.Navy);
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>Replaces characters that Windows or this system forbid in a file name with '_'.</summary>
    public static string MakeSafeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        return new string(fileName.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
    }

    /// <summary>
    /// Splits at lines that start with 【 and contain 】; the heading is the text inside the
    /// brackets. Text before the first heading is dropped, unless there is no heading at all, in
    /// which case the whole text is one section without a heading.
    /// </summary>
    private static List<(string Heading, string Body)> Sections(string? text)
    {
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        var result = new List<(string Heading, List<string> Body)>();
        foreach (var line in lines)
        {
            if (line.StartsWith('【') && line.Contains('】')) result.Add((line.Trim()[1..].Split('】')[0].Trim(), []));
            else if (result.Count > 0) result[^1].Body.Add(line);
        }
        if (result.Count == 0) result.Add(("", [.. lines]));
        return result.Select(s => (s.Heading, string.Join("\n", s.Body).Trim())).ToList();
    }
}
