/*
 * Builds a multi-page PDF that compares several numerology rule sets computed from the same birth
 * date and name spelling, and writes it to disk. Export checks the request, registers the bundled
 * font and builds one shared context of palette, profile and trial labels. It then composes five
 * sections in a fixed order. Every comparison uses the first entry as the baseline. After writing
 * the file, it reads the file back for its size and page count, so the result reflects what was
 * actually rendered.
 */
using FortuneKit.Pdf;
using NumerologyPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NumerologyPro.Pdf;

public sealed class RuleSetComparisonPdfExporter : IRuleSetComparisonPdfExporter
{
    /// <summary>
    /// Family name the bundled font files are registered under. The same name is handed to the
    /// report context, so every text style resolves to the registered font.
    /// </summary>
    private const string FontName = "NumerologyMincho";
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Font file names looked up under resources/fonts beside the application binaries, one file
    /// per weight used by SemiBold and Bold text.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    /// <summary>
    /// Background for cells whose value differs from the baseline. Only Cell applies it, so name,
    /// memo and header cells never receive it.
    /// </summary>
    private const string DiffHighlight = "#F6DE9E";

    /// <summary>
    /// Validates first, so nothing is created on disk or registered for a request that will be
    /// rejected.
    /// </summary>
    public RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request)
    {
        // Whitespace-only names are rejected as well as empty ones, because the name appears on
        // every page and in the file name.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ArgumentException("Customer name is required.", nameof(request));

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));

        // A non-empty list guarantees that entries[0] exists as the baseline below.
        if (request.Entries.Count == 0)
            throw new ArgumentException("At least one rule set entry is required.", nameof(request));

        // Does nothing if the directory already exists. It must run before GeneratePdf, which
        // writes straight into it.
        Directory.CreateDirectory(request.OutputDirectory);
        // Registration happens before Document.Create so FontName resolves when the pages are laid
        // out.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);
        // A missing profile falls back to the default branding profile. The trial flag and its two
        // labels pass through to the shared components that decorate each page.
        var ctx = new PdfReportContext(
            request.Profile ?? NumerologyBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialFooterText: "体験版　SAMPLE",
            TrialLabel: "【体験版・SAMPLE】 ");

        var entries = request.Entries;
        // The baseline is chosen by position, not by id. Reordering entries changes which cells
        // are highlighted; if entries[0].LifePath is "7" and another entry's is "11", only the
        // other entry's cell is marked.
        var baseline = entries[0];

        // Sections are added in reading order. A section whose table or blocks overflow continues
        // onto further pages, so the section count is not the page count.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, baseline);
            AddCoreNumberPage(container, ctx, entries, baseline);
            AddDetailPage(container, ctx, entries, baseline);
            AddExplanationPage(container, ctx, entries, baseline);
            AddClosingPage(container, ctx, request);
        });

        // The local time to the second makes repeated exports for the same customer distinct. The
        // whole name goes through MakeSafeFileName before it is joined to the directory.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_流派比較レポート.pdf");
        var outputPath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(outputPath);

        // Counted from the written file because flowing content makes the page total unknown until
        // rendering.
        var pageCount = PdfPageCounter.Count(outputPath);
        var fileSize = new FileInfo(outputPath).Length;
        // The creation time is taken after writing, separately from the timestamp in the file
        // name.
        return new RuleSetComparisonPdfResult(
            outputPath,
            fileSize,
            pageCount,
            DateTimeOffset.Now,
            $"流派比較レポート（{entries.Count}流派）を作成しました。");
    }

    /// <summary>
    /// Cover section: a heading, a key/value summary, a numbered list of all entries, and a boxed
    /// note on the report's purpose.
    /// </summary>
    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        RuleSetComparisonPdfRequest request,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "流派比較レポート", $"{request.CustomerName} 様　同一の生年月日・つづりを{request.Entries.Count}流派で計算した監査資料");

                // The fixed 120-point label column leaves the rest of the width to values.
                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較する流派の数", $"{request.Entries.Count} 流派");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "比較の基準", baseline.DisplayName + "（" + baseline.Category + "）");
                    // The date is read at render time, independently of the file name timestamp.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                // No and category columns are fixed at 28 and 56 points. Name and description
                // split the remainder 1.1 to 2.2, so the description gets two thirds of it.
                column.Item().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(28);
                        columns.RelativeColumn(1.1f);
                        columns.ConstantColumn(56);
                        columns.RelativeColumn(2.2f);
                    });

                    // Table headers are repeated on each page when a table breaks across pages.
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "No", "流派名", "区分", "特徴" })
                        {
                            header.Cell().Background(p.Navy).Padding(5)
                                .Text(label).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                        }
                    });

                    for (var i = 0; i < request.Entries.Count; i++)
                    {
                        var entry = request.Entries[i];
                        // Rows with odd index are shaded: i=0 is white and i=1 is Washi, giving
                        // alternating stripes.
                        var zebra = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text((i + 1).ToString()).FontSize(8.6f);
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(entry.DisplayName).FontSize(9f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(entry.Category).FontSize(8.4f).FontColor(p.SubInk);
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(entry.Description).FontSize(7.8f).FontColor(p.SubInk);
                    }
                });

                column.Item().PaddingTop(14).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("本レポートは、同じ生年月日・数秘用つづりを複数の流派（計算条件のプリセット）で計算し、結果の違いを比べるための監査資料です。どの流派が優れているかを示すものではなく、数秘術の各流派が前提とする計算条件の違いをご確認いただくためのものです。")
                    .FontSize(9.6f).LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Core number table. The baseline row compares against itself, so its cells are never
    /// highlighted.
    /// </summary>
    private static void AddCoreNumberPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "比較表　コアナンバー", "基準＝" + baseline.DisplayName + "。基準と異なるセルを淡色でハイライトしています");

                // A line height set on the table container applies to every cell's text unless a
                // cell overrides it.
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Relative weights total 5.5, so the name column gets 1.5/5.5 of the width
                        // and each number column gets 1/5.5.
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        foreach (var label in new[] { "流派", "ライフパス", "ディスティニー", "ソウル", "パーソナリティ" })
                        {
                            header.Cell().Background(p.Navy).Padding(5)
                                .Text(label).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                        }
                    });

                    for (var i = 0; i < entries.Count; i++)
                    {
                        var entry = entries[i];
                        var zebra = i % 2 == 1 ? p.Washi : "#FFFFFF";

                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(5)
                            .Text(entry.DisplayName).FontSize(9f).SemiBold().FontColor(p.Navy);

                        // Values are strings, so the comparison is ordinal and exact: "11" and
                        // "11/2" count as different and are highlighted.
                        Cell(table, p, zebra, entry.LifePath, entry.LifePath != baseline.LifePath, center: true);
                        Cell(table, p, zebra, entry.Expression, entry.Expression != baseline.Expression, center: true);
                        Cell(table, p, zebra, entry.SoulUrge, entry.SoulUrge != baseline.SoulUrge, center: true);
                        Cell(table, p, zebra, entry.Personality, entry.Personality != baseline.Personality, center: true);
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("※ 対応表（ピタゴラス式／カルデア式）、マスターナンバーの扱い、ライフパスの算出方法（一括合算／個別還元）といった計算条件の違いが、コアナンバーの差として現れます。")
                    .FontSize(8.4f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Detail table with birthday, maturity and karmic debt numbers against the baseline, plus each
    /// entry's difference memo.
    /// </summary>
    private static void AddDetailPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "比較表　バースデー・マチュリティ・カルミックデット", "基準＝" + baseline.DisplayName + "。基準と異なるセルを淡色でハイライトしています");

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(1.8f);
                    });

                    table.Header(header =>
                    {
                        foreach (var label in new[] { "流派", "バースデー", "マチュリティ", "カルミックデット", "差分メモ" })
                        {
                            header.Cell().Background(p.Navy).Padding(5)
                                .Text(label).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                        }
                    });

                    for (var i = 0; i < entries.Count; i++)
                    {
                        var entry = entries[i];
                        var zebra = i % 2 == 1 ? p.Washi : "#FFFFFF";

                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(5)
                            .Text(entry.DisplayName).FontSize(8.8f).SemiBold().FontColor(p.Navy);

                        Cell(table, p, zebra, entry.Birthday, entry.Birthday != baseline.Birthday, center: true);
                        Cell(table, p, zebra, entry.Maturity, entry.Maturity != baseline.Maturity, center: true);
                        // Karmic debts stay left-aligned in a smaller font, because center is not
                        // passed here and the value may hold several items.
                        Cell(table, p, zebra, entry.KarmicDebts, entry.KarmicDebts != baseline.KarmicDebts, fontSize: 8);

                        // The memo is shown as given and never highlighted, since it is not
                        // compared with the baseline.
                        table.Cell().Background(zebra).BorderBottom(0.7f).BorderColor(p.Line).Padding(5)
                            .Text(entry.DifferenceMemo).FontSize(7.8f).FontColor(p.SubInk);
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("※ 差分メモは、既存の流派比較画面（ExecuteReadingUseCase.CompareAllRuleSets）が算出した「基準との違い」の項目名一覧をそのまま掲載しています。")
                    .FontSize(8.2f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Explanation section: the baseline's description followed by one block for every other rule
    /// set.
    /// </summary>
    private static void AddExplanationPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<RuleSetComparisonPdfEntry> entries,
        RuleSetComparisonPdfEntry baseline)
    {
        var p = ctx.Palette;
        // Excludes by RuleSetId rather than by position, so any later entry sharing the baseline's
        // id is left out as well. With a single entry, the list is empty and only the baseline
        // paragraph and closing box remain.
        var others = entries.Where(e => e.RuleSetId != baseline.RuleSetId).ToList();

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "流派差の解説", "どの計算条件の違いが、それぞれの流派の結果の違いを生んでいるか");

                column.Item().PaddingTop(4)
                    .Text("基準（" + baseline.DisplayName + "）：" + baseline.Description)
                    .FontSize(9.4f).LineHeight(1.6f).FontColor(p.SubInk);

                foreach (var entry in others)
                {
                    // ShowEntire keeps a block together, moving it to the next page instead of
                    // splitting it.
                    column.Item().ShowEntire().PaddingTop(12).Column(block =>
                    {
                        block.Item().Row(row =>
                        {
                            // A 5-point filled bar and an 8-point blank spacer form the accent
                            // before the title.
                            row.ConstantItem(5).Background(p.Enji);
                            row.ConstantItem(8);
                            row.RelativeItem().Text(entry.DisplayName + "（" + entry.Category + "）")
                                .FontSize(10.5f).Bold().FontColor(p.Navy);
                        });

                        block.Item().PaddingTop(4)
                            .Text(entry.Description).FontSize(9.2f).LineHeight(1.6f).FontColor(p.Ink);

                        block.Item().PaddingTop(3)
                            .Text("基準との差分　" + entry.DifferenceMemo)
                            .FontSize(8.6f).FontColor(p.SubInk);
                    });
                }

                // The closing box sits after the loop, so it appears once, at the end of the
                // blocks.
                column.Item().PaddingTop(16).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(10)
                    .Text("上記の説明は、各流派が採用している計算条件（対応表・マスターナンバー・Y判定・ライフパス算法・カルミックデット・バースデー・周期）の違いに基づくものです。設定軸そのものはすべての流派で共通しており、選ぶ値が異なるために結果が変わります。")
                    .FontSize(8.8f).LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Closing section with a restatement of the report's scope and the disclaimer.
    /// </summary>
    private static void AddClosingPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        RuleSetComparisonPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);

            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "免責事項・ご利用にあたって");

                column.Item().PaddingTop(12)
                    .Text($"本レポートは、{request.CustomerName} 様の同一の生年月日・つづりを複数の流派（計算条件のプリセット）で計算し、違いが生じる項目を並べただけの監査資料です。流派の優劣を判定・保証するものではなく、前提の違いをご確認いただくための資料です。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes from the request or the default profile, followed
                // by a fixed line on one new line.
                column.Item().PaddingTop(4)
                    .Text(ctx.Profile.Disclaimer + "\n" +
                          "・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 比較表の1セル。基準と異なる値は薄い黄のハイライト背景と Enji の文字色で、それ以外は縞模様の背景と通常の文字色で表示する。
    /// </summary>
    private static void Cell(
        TableDescriptor table,
        PdfPalette p,
        string zebraBg,
        string value,
        bool isDiff,
        bool center = false,
        float fontSize = 8.6f)
    {
        // A differing cell replaces the stripe colour rather than blending with it, so highlighted
        // cells look the same on shaded and white rows.
        var bg = isDiff ? DiffHighlight : zebraBg;
        var cell = table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5);
        // Text is centred only when asked; otherwise it keeps the default left alignment.
        if (center)
            cell = cell.AlignCenter();

        // A differing value also switches its text colour to Enji, so the difference still shows
        // if the background colour is lost, for example in greyscale printing.
        cell.Text(value)
            .FontSize(fontSize)
            .FontColor(isDiff ? p.Enji : p.Ink);
    }
}
