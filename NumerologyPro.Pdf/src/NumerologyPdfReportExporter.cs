/*
 * Turns a ReportExportRequest into a QuestPDF document, then either writes it as a PDF file in the
 * requested directory or rasterizes it into PNG page images without touching disk. Both entry
 * points validate the request, register the bundled font, build one PdfReportContext and pass it
 * to BuildDocument, which picks a builder by report kind. The standard and lifetime builders
 * collect keyed chapter descriptors, reorder and filter them with the saved layout settings, and
 * place them between a cover page and a closing page, with the optional custom chapter just before
 * the close. The summary, annual and compatibility builders use a fixed page sequence. Pages take
 * their rows from request.SummaryLines by group name and their figures from request.ChartSvgs by
 * fixed index, and skip themselves when that data is absent.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using NumerologyPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NumerologyPro.Pdf;

/// <summary>
/// 数秘術の鑑定書をPDFとして出力し、確認表示用のページ画像も生成します。
///
/// FortuneKit.Pdf のレイアウト部品（見出し帯・数値行・本文・フッター など）を
/// 数秘術向けの章構成で組み合わせ、テーマ配列（SummaryLines）を描画します。
/// </summary>
public sealed class NumerologyPdfReportExporter : IReadingReportExporter, IReadingReportPreviewer
{
    /// <summary>
    /// Family name under which the bundled font files are registered; the same name is passed into
    /// every PdfReportContext, so registration must happen before any document is built.
    /// </summary>
    private const string FontName = "NumerologyMincho";

    private const bool IsPremiumBuild = true;

    /// <summary>
    /// Font files looked up under resources/fonts next to the application binaries
    /// (AppContext.BaseDirectory), not relative to the working directory.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    /// <summary>
    /// Optional source of saved chapter order and custom chapter text; when null, every report uses
    /// the default chapter order and no custom chapter.
    /// </summary>
    private readonly IReportLayoutStore? _layoutStore;

    public NumerologyPdfReportExporter(IReportLayoutStore? layoutStore = null)
    {
        _layoutStore = layoutStore;
    }

    /// <summary>
    /// Runs synchronously and returns an already-completed task; the path, size and creation
    /// message in the result describe the file written below.
    /// </summary>
    public Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // Customer name is required because it appears on the cover, on the basic-info page and as
        // the first part of the file name.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // The token is checked only here, before any file work; once document generation starts it
        // runs to completion.
        cancellationToken.ThrowIfCancellationRequested();

        // Creates the directory and any missing parents; an existing directory is left as is.
        Directory.CreateDirectory(request.OutputDirectory);

        // Unknown kinds, including the standard one, fall back to the standard label, matching the
        // fallback in BuildDocument.
        var label = request.Kind switch
        {
            ReportExportKind.Summary => "要約版鑑定書",
            ReportExportKind.Annual => "年運レポート",
            ReportExportKind.Compatibility => "相性鑑定書",
            ReportExportKind.Lifetime => "一生鑑定書",
            _ => "標準版鑑定書",
        };
        // The file name is customer, local time to the second and label, and passes through
        // MakeSafeFileName before being joined to the directory.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_{label}.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);

        // Registration is repeated on every export and preview, so both entry points work
        // whichever one is called first.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);
        // A missing profile falls back to the default branding, and the design theme is resolved
        // from the request's theme id; the two trial strings are handed to the context along with
        // IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? NumerologyBranding.DefaultProfile,
            request.IsTrial, FontName,
            NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // Layout settings are loaded on every call, so a changed chapter order takes effect on the
        // next export without recreating the exporter.
        var document = BuildDocument(request, ctx, LoadLayoutSettings());
        document.GeneratePdf(filePath);

        // Size is read back from disk after GeneratePdf has written and closed the file.
        var fileInfo = new FileInfo(filePath);
        return Task.FromResult(new ReportExportResultDto(
            filePath,
            fileInfo.Length,
            DateTimeOffset.Now,
            label + "（PDF）を作成しました。"));
    }

    private ReportLayoutSettings? LoadLayoutSettings()
    {
        // Returns null when no store was injected; the builders treat a null value as no saved
        // settings.
        return _layoutStore?.Load();
    }

    /// <summary>
    /// Single dispatch point shared by export and preview, so the images from RenderPagesAsync
    /// match the PDF page for page. Only the standard and lifetime editions receive layout
    /// settings.
    /// </summary>
    private static Document BuildDocument(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        return request.Kind switch
        {
            ReportExportKind.Summary => BuildSummary(request, ctx),
            ReportExportKind.Annual => BuildAnnualFortune(request, ctx),
            ReportExportKind.Compatibility => BuildCompatibility(request, ctx),
            ReportExportKind.Lifetime => BuildLifetime(request, ctx, layoutSettings),
            _ => BuildStandard(request, ctx, layoutSettings),
        };
    }

    // 確認表示用に、画像化したページを返す。PDFファイル自体は作らない。
    public Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // No output directory check here, because previewing never writes a file.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        cancellationToken.ThrowIfCancellationRequested();

        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);
        var ctx = new PdfReportContext(
            request.Profile ?? NumerologyBranding.DefaultProfile,
            request.IsTrial, FontName,
            NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        // 150 DPI PNG at high quality; for example an A4 page would come out roughly 1240 × 1754
        // pixels, and each page image grows with the square of this value.
        var settings = new ImageGenerationSettings
        {
            RasterDpi = 150,
            ImageFormat = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.High,
        };

        var document = BuildDocument(request, ctx, LoadLayoutSettings());
        // ToList forces every page to render now, so the returned list holds finished image bytes
        // rather than a lazy sequence.
        IReadOnlyList<byte[]> pages = document.GenerateImages(settings).ToList();
        return Task.FromResult(pages);
    }

    /// <summary>
    /// 保存された章の並び順と表示有無（ReportLayoutSettings.StandardChapters/LifetimeChapters）を適用する。
    /// 設定に含まれない章は、既定の順序で末尾に加える。
    /// </summary>
    private static List<ChapterDescriptor> ApplyChapterLayout(List<ChapterDescriptor> all, IReadOnlyList<ReportChapterSetting>? settings)
    {
        // With no saved layout, the descriptor list is returned unchanged, in the default order
        // built by the descriptor methods.
        if (settings is null || settings.Count == 0)
        {
            return all;
        }

        // ToDictionary throws on duplicate keys, so descriptor keys within one edition must be
        // unique.
        var byKey = all.ToDictionary(d => d.Key);
        // Tracks every key already decided, whether it was placed or hidden, so each chapter is
        // handled at most once.
        var used = new HashSet<string>();
        var result = new List<ChapterDescriptor>();
        // Keys are claimed in saved order. For example, chapters [A, B, C, D] with settings [C on,
        // A off, X on] give: C added, A claimed but hidden, X unknown and ignored.
        foreach (var s in settings)
        {
            // used.Add comes first so that a disabled or repeated key is still claimed; for a key
            // repeated in the settings, only its first entry counts.
            if (used.Add(s.Key) && s.Enabled && byKey.TryGetValue(s.Key, out var d))
            {
                result.Add(d);
            }
        }
        // Continuing the example, A and C are already claimed, so B and D are appended in default
        // order and the result is [C, B, D]. Chapters added to the code after the settings were
        // saved therefore still appear.
        foreach (var d in all)
        {
            if (used.Add(d.Key))
            {
                result.Add(d);
            }
        }

        return result;
    }

    /// <summary>
    /// 利用者が独自に作った章があれば、結びのページの前に差し込む。
    /// </summary>
    private static void AppendCustomChapterIfPresent(IDocumentContainer container, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // Without saved settings there is no custom chapter; otherwise both title and body must be
        // non-blank after trimming.
        if (layoutSettings is null)
        {
            return;
        }

        var title = (layoutSettings.CustomChapterTitle ?? "").Trim();
        var body = (layoutSettings.CustomChapterBody ?? "").Trim();
        if (title.Length == 0 || body.Length == 0)
        {
            return;
        }

        // The trimmed body is passed on, so leading and trailing blank lines never reach the page.
        AddCustomChapterPage(container, ctx, title, body);
    }

    private static Document BuildStandard(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // Descriptors only capture how to render; no page is created until Render is called inside
        // the document callback below.
        var chapters = BuildStandardChapterDescriptors(request, ctx);
        // Reads StandardChapters only; the lifetime edition has its own saved list.
        var ordered = ApplyChapterLayout(chapters, layoutSettings?.StandardChapters);

        return Document.Create(container =>
        {
            // The cover is always first and the closing page always last; neither can be reordered
            // or hidden through the layout settings.
            AddCoverPage(container, request, ctx, "標準版　総合鑑定");

            foreach (var d in ordered)
            {
                d.Render(container);
            }

            // The custom chapter always sits after every ordered chapter and before the closing
            // page, whatever the saved order.
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, "総合所見");
        });
    }

    private static List<ChapterDescriptor> BuildStandardChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        // Each group-table chapter filters this same list by the group names it is given, so one
        // SummaryLines list feeds every table.
        var lines = request.SummaryLines;

        // Keys are the identifiers matched against ReportChapterSetting.Key, so renaming one
        // detaches it from saved layouts and it drops to the end in default order. A chapter can
        // render no page when its data is missing, for example the chart page without SVGs.
        return
        [
            new ChapterDescriptor("basic-info", c => AddBasicInfoPage(c, request, ctx)),
            new ChapterDescriptor("core-numbers", c => PdfReportComponents.AddGroupTablePage(c, ctx, "コアナンバー一覧",
                "ライフパス・ディスティニー・ソウルほか6数と周期", lines, ["入力", "コアナンバー", "周期"])),
            new ChapterDescriptor("number-distribution", c => PdfReportComponents.AddGroupTablePage(c, ctx, "数字分布と縁の数",
                "ヒドゥンパッション・カルミックレッスン・カルミックデット", lines, ["数字分布"])),
            new ChapterDescriptor("chart", c => AddChartPage(c, request, ctx)),
            new ChapterDescriptor("advanced-chart-table", c => PdfReportComponents.AddGroupTablePage(c, ctx, "詳細チャート",
                "包含表・表現の四分野・架け橋・要石/冠石・バランス", lines, ["詳細チャート"])),
            new ChapterDescriptor("advanced-chart", c => AddAdvancedChartPage(c, request, ctx)),
            new ChapterDescriptor("number-wheel", c => AddNumberWheelPage(c, request, ctx)),
            new ChapterDescriptor("pinnacle-challenge", c => PdfReportComponents.AddGroupTablePage(c, ctx, "ピナクルとチャレンジ",
                "人生4期の頂点テーマと課題", lines, ["ピナクル", "チャレンジ"])),
            new ChapterDescriptor("narrative", c => PdfReportComponents.AddReadingNarrativePages(c, ctx,
                request.ReadingText, "鑑定本文", "コアナンバーが物語る、性質・才能・運気のすべて")),
            new ChapterDescriptor("annual", c => PdfReportComponents.AddGroupTablePage(c, ctx, "年運（パーソナルイヤー）",
                "9年周期の運気の流れ", lines, ["年運"])),
            new ChapterDescriptor("monthly", c => PdfReportComponents.AddGroupTablePage(c, ctx, "月運（パーソナルマンス）",
                "今年12か月の運気の流れ", lines, ["月運"])),
            new ChapterDescriptor("keisan-guide", c =>
                AddCalculationGuidePage(c, request, ctx)),
            new ChapterDescriptor("day-calendar", c => AddDayCalendarPage(c, request, ctx)),
        ];
    }

    private static Document BuildLifetime(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // The lifetime edition reuses every standard chapter plus four of its own, and all of them
        // are ordered by the saved LifetimeChapters list.
        var chapters = BuildLifetimeChapterDescriptors(request, ctx);
        var ordered = ApplyChapterLayout(chapters, layoutSettings?.LifetimeChapters);

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "一生鑑定書　生涯サイクル全展開");

            foreach (var d in ordered)
            {
                d.Render(container);
            }

            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, "総合所見");
        });
    }

    private static List<ChapterDescriptor> BuildLifetimeChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        // A fresh list is built on each call, so adding the lifetime chapters does not change the
        // standard edition.
        var chapters = BuildStandardChapterDescriptors(request, ctx);
        // The new chapters go after the standard ones, so with no saved layout they come last,
        // before any custom chapter and the closing page.
        chapters.Add(new ChapterDescriptor("cycle-overview", c => AddLifetimeCycleOverviewPage(c, request, ctx)));
        chapters.Add(new ChapterDescriptor("pinnacle-periods", c => AddLifetimePinnaclePeriodsPage(c, request, ctx)));
        chapters.Add(new ChapterDescriptor("essence-timeline", c => AddLifetimeEssenceTimelinePage(c, request, ctx)));
        chapters.Add(new ChapterDescriptor("premium-deep-dive", c => AddLifetimePremiumDeepDivePages(c, request, ctx)));
        return chapters;
    }

    /// <summary>
    /// Renders one page per group below that has rows, so this chapter produces anywhere from zero
    /// to five pages.
    /// </summary>
    private static void AddLifetimePremiumDeepDivePages(IDocumentContainer container,
        ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        var p = ctx.Palette;

        // Fixed order of the deep-dive groups; rows are matched by exact group name.
        string[] groups = ["生涯ピナクル深読み", "生涯チャレンジ深読み", "生涯カルミック深読み", "生涯包含・架け橋深読み", "生涯エッセンス深読み"];
        foreach (var groupName in groups)
        {
            // Groups with no rows are skipped entirely instead of getting an empty page.
            var rows = lines.Where(l => l.Group == groupName).ToList();
            if (rows.Count == 0)
            {
                continue;
            }

            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx, groupName, "プロプレミアム限定の深読み解説（解説文庫）");
                    foreach (var row in rows)
                    {
                        // Each row becomes a label/value line (150 pt label column) followed by
                        // its note as a paragraph.
                        column.Item().PaddingTop(14).Row(r =>
                        {
                            r.ConstantItem(150).Text(row.Label).FontSize(9.8f).FontColor(p.SubInk);
                            r.RelativeItem(1).Text(row.Value).FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        });
                        column.Item().PaddingTop(4).Text(row.Note).FontSize(9.6f).FontColor(p.Ink).LineHeight(1.62f);
                    }
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    // 「鑑定士からのメッセージ」など利用者が独自に作る章を、標準の見出し帯スタイルで1ページに描画する。
    private static void AddCustomChapterPage(IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        // Renders the custom chapter under the standard heading style; the subheading is always
        // the same fixed text, whatever the title.
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, "鑑定士からのメッセージ");
                // Normalises CRLF to LF, then splits into trimmed non-empty paragraphs, each
                // placed with its own top padding; for example "a\r\n\r\n b" becomes "a" and "b".
                var paragraphs = body.Replace("\r\n", "\n")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (paragraphs.Length == 0)
                {
                    column.Item().PaddingTop(14).Text(body).FontSize(10.2f).FontColor(p.Ink).LineHeight(1.62f);
                }
                else
                {
                    foreach (var para in paragraphs)
                    {
                        column.Item().PaddingTop(14).Text(para).FontSize(10.2f).FontColor(p.Ink).LineHeight(1.62f);
                    }
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddLifetimeCycleOverviewPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        // Pinnacle and challenge rows are matched to periods by position, not by label.
        var overviewRows = lines.Where(l => l.Group == "人生周期概要").ToList();
        var pinnacleRows = lines.Where(l => l.Group == "生涯ピナクル総覧").ToList();
        var challengeRows = lines.Where(l => l.Group == "生涯チャレンジ総覧").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "人生周期総覧", "ライフパスと9年周期の概観・ピナクル4期とチャレンジの生涯マップ");

                // Each overview row is drawn as a label/value line followed by its note.
                foreach (var row in overviewRows)
                {
                    column.Item().PaddingTop(12).Row(r =>
                    {
                        r.ConstantItem(150).Text(row.Label).FontSize(10).FontColor(p.SubInk);
                        r.RelativeItem(1).Text(row.Value).FontSize(11).SemiBold().FontColor(p.Navy);
                    });
                    column.Item().PaddingTop(3).Text(row.Note).FontSize(9.5f).FontColor(p.Ink).LineHeight(1.6f);
                }

                // Calls the local function declared further down; it appends to the same column
                // and does nothing for an empty row list.
                AddPinnacleChallengeTable("ピナクル4期（人生の頂点テーマ）", "テーマ", pinnacleRows);
                AddPinnacleChallengeTable("チャレンジ4期（人生の課題）", "課題", challengeRows);

                // Index 2 is the pinnacle/challenge timeline and index 1 the personal-year cycle.
                // Each is gated on its own list length, and the timeline is drawn first on this
                // page.
                if (request.ChartSvgs is { Count: > 2 })
                {
                    column.Item().PaddingTop(18).Text("ピナクル・チャレンジのタイムライン（現在を強調）").FontSize(12).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(12)
                        .Svg(request.ChartSvgs[2]);
                }

                if (request.ChartSvgs is { Count: > 1 })
                {
                    column.Item().PaddingTop(18).Text("現在のパーソナルイヤー周期（9年サイクル）").FontSize(12).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(12)
                        .Svg(request.ChartSvgs[1]);
                }

                column.Item().PaddingTop(12).Text("※ ピナクル・チャレンジの期間区切りと還元規則は流派・通俗代表値により異なります。").FontSize(9).FontColor(p.Navy);

                // Table columns are 44, 130 and 60 pt plus a flexible column for the theme or
                // challenge text. QuestPDF fills cells left to right and wraps after four, so each
                // row must add exactly four cells.
                void AddPinnacleChallengeTable(string sectionTitle, string headTitle, IReadOnlyList<ReadingLineDto> rows)
                {
                    if (rows.Count == 0)
                    {
                        return;
                    }

                    column.Item().PaddingTop(16).Text(sectionTitle).FontSize(12).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(44);
                            cols.ConstantColumn(130);
                            cols.ConstantColumn(60);
                            cols.RelativeColumn();
                        });

                        table.Header(header =>
                        {
                            foreach (var h in new[] { "期", "年齢", "数", headTitle })
                            {
                                header.Cell().Background(p.Navy).Padding(5).Text(h).FontSize(9.5f).SemiBold().FontColor(Colors.White);
                            }
                        });

                        // Period numbers come from row position: the first row is "第1期", the
                        // second "第2期", and so on.
                        for (var i = 0; i < rows.Count; i++)
                        {
                            var row = rows[i];
                            // Zebra shading applies only when ctx.PremiumInnerPages is set: odd
                            // rows (the 2nd, 4th, and so on) use the Washi colour, all others
                            // white.
                            var background = ctx.PremiumInnerPages && (i % 2 == 1) ? p.Washi : "#FFFFFF";

                            table.Cell().Background(background).BorderBottom(1).BorderColor(p.Line).Padding(5).Text($"第{i + 1}期").FontSize(9.5f);
                            table.Cell().Background(background).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Label).FontSize(9.5f);
                            table.Cell().Background(background).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Value).FontSize(9.5f).SemiBold();
                            table.Cell().Background(background).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(row.Note).FontSize(9).FontColor(p.Navy);
                        }
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Creates one page per pinnacle row; with no pinnacle rows this chapter adds nothing.
    /// </summary>
    private static void AddLifetimePinnaclePeriodsPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        var pinnacleRows = lines.Where(l => l.Group == "生涯ピナクル総覧").ToList();
        var challengeRows = lines.Where(l => l.Group == "生涯チャレンジ総覧").ToList();
        var yearRows = lines.Where(l => l.Group == "生涯ピナクル年運").ToList();
        var themeRows = lines.Where(l => l.Group == "生涯ピナクル分野傾向").ToList();
        var p = ctx.Palette;

        for (var i = 0; i < pinnacleRows.Count; i++)
        {
            var pin = pinnacleRows[i];
            var rangeLabel = pin.Label;
            // The i-th challenge is paired with the i-th pinnacle; extra pinnacles beyond the
            // challenge count get no challenge block.
            var challenge = i < challengeRows.Count ? challengeRows[i] : null;
            // Year and theme rows belong to a period when their label starts with the pinnacle
            // label followed by a fullwidth bar; for example, with pinnacle label L, a year row
            // "L｜28" belongs to it and shows age 28.
            var prefix = rangeLabel + "｜";
            // Ordinal comparison, so the prefix must match exactly, character for character.
            var yearsForPeriod = yearRows.Where(r => r.Label.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            var themesForPeriod = themeRows.Where(r => r.Label.StartsWith(prefix, StringComparison.Ordinal)).ToList();

            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    // The heading combines the period number, the pinnacle's range label and its
                    // value.
                    PdfReportComponents.AddHeading(column, ctx, $"ピナクル各期　第{i + 1}期（{rangeLabel}）", "数 " + pin.Value);

                    column.Item().PaddingTop(10).Text("期の数の意味").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(10)
                        .Text(pin.Note).FontSize(10).FontColor(p.Ink).LineHeight(1.6f);

                    // Challenge details are drawn only when a challenge exists at this index.
                    if (challenge is not null)
                    {
                        column.Item().PaddingTop(14).Row(r =>
                        {
                            r.ConstantItem(140).Text("対応するチャレンジ").FontSize(9.5f).FontColor(p.SubInk);
                            r.RelativeItem(1).Text(challenge.Value).FontSize(11).SemiBold().FontColor(p.Enji);
                        });
                        column.Item().PaddingTop(4).Text(challenge.Note).FontSize(9.8f).FontColor(p.Ink).LineHeight(1.6f);
                    }

                    if (themesForPeriod.Count > 0)
                    {
                        column.Item().PaddingTop(14).Text("分野別の傾向").FontSize(11).SemiBold().FontColor(p.Navy);
                        foreach (var theme in themesForPeriod)
                        {
                            // The period prefix is removed, so only the theme name shows in the
                            // narrow 46 pt column.
                            var themeName = StripPeriodPrefix(theme.Label);
                            column.Item().PaddingTop(5).Row(row =>
                            {
                                row.ConstantItem(46).Text(themeName).FontSize(9.5f).SemiBold().FontColor(p.Enji);
                                row.RelativeItem(1).Text(theme.Value).FontSize(9.5f).FontColor(p.Ink).LineHeight(1.5f);
                            });
                        }
                    }

                    // The year table is omitted when no year rows carry this period's prefix.
                    if (yearsForPeriod.Count > 0)
                    {
                        column.Item().PaddingTop(14).Text("この期間のパーソナルイヤー年表").FontSize(11).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(5).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.ConstantColumn(44);
                                cols.ConstantColumn(80);
                                cols.RelativeColumn();
                            });

                            table.Header(header =>
                            {
                                foreach (var h in new[] { "年齢", "西暦", "パーソナルイヤー" })
                                {
                                    header.Cell().Background(p.Navy).Padding(4).Text(h).FontSize(8.6f).SemiBold().FontColor(Colors.White);
                                }
                            });

                            for (var j = 0; j < yearsForPeriod.Count; j++)
                            {
                                var yr = yearsForPeriod[j];
                                // The label with its prefix removed is taken as the age, and the
                                // age suffix is added on output.
                                var age = StripPeriodPrefix(yr.Label);
                                // Unlike the pinnacle table, year rows are striped on every page
                                // regardless of PremiumInnerPages.
                                var bg = j % 2 == 1 ? p.Washi : "#FFFFFF";

                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(age + "歳").FontSize(8.6f);
                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(yr.Value).FontSize(8.8f).FontColor(p.Navy);
                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(yr.Note).FontSize(8.3f).SemiBold().FontColor(p.Navy);
                            }
                        });
                    }

                    // Every period page ends with the profile's disclaimer.
                    column.Item().PaddingTop(14).Text(ctx.Profile.Disclaimer).FontSize(8.2f).FontColor(p.SubInk);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>
    /// Returns the text after the first fullwidth bar; a label without one is returned unchanged.
    /// For example "X｜36" gives "36", and "A｜B｜C" gives "B｜C".
    /// </summary>
    private static string StripPeriodPrefix(string label)
    {
        var idx = label.IndexOf('｜');
        return idx < 0 ? label : label[(idx + 1)..];
    }

    private static void AddLifetimeEssenceTimelinePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Rows are drawn from one group, and each row's Label is expected to be an integer age.
        var rows = request.SummaryLines.Where(l => l.Group == "生涯エッセンス年表").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "エッセンス年表（0〜100歳）", "氏名の文字から導く、生涯にわたる内的な成長テーマの年表（10歳ごと）");

                // With no rows a placeholder message is shown, so the chapter still adds exactly
                // one page.
                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f);
                }
                else
                {
                    // Labels are parsed with the invariant culture; labels that fail to parse
                    // become -1 and are dropped by the filter, and the rest are sorted by age.
                    var parsed = rows
                        .Select(r => (row: r, age: int.TryParse(r.Label, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) ? a : -1))
                        .Where(x => x.age >= 0)
                        .OrderBy(x => x.age)
                        .ToList();

                    // Ages are grouped into decades by integer division: 0–9 give key 0 and 10–19
                    // give key 1, while 100 on its own gives key 10.
                    foreach (var block in parsed.GroupBy(x => x.age / 10).OrderBy(g => g.Key))
                    {
                        var ages = block.Select(x => x.age).ToList();
                        // A decade with several ages is labelled by its actual minimum and maximum
                        // (ages 20, 23, 27 give "20〜27歳"); a decade with a single age shows just
                        // that age.
                        var rangeLabel = ages.Count > 1 ? $"{ages.Min()}〜{ages.Max()}歳" : $"{ages[0]}歳";
                        column.Item().PaddingTop(14).Text(rangeLabel).FontSize(11).SemiBold().FontColor(p.Navy);

                        column.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.ConstantColumn(44);
                                cols.RelativeColumn();
                                cols.RelativeColumn();
                            });

                            table.Header(header =>
                            {
                                foreach (var h in new[] { "年齢", "西暦・エッセンス", "トランジット" })
                                {
                                    header.Cell().Background(p.Navy).Padding(4).Text(h).FontSize(8.6f).SemiBold().FontColor(Colors.White);
                                }
                            });

                            // The stripe counter restarts for each decade table, so every table
                            // begins with a white row.
                            var i = 0;
                            foreach (var (row, age) in block)
                            {
                                var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";

                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text($"{age}歳").FontSize(8.6f);
                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(row.Value).FontSize(8.6f).SemiBold().FontColor(p.Navy);
                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(row.Note).FontSize(8.3f).FontColor(p.SubInk);
                                i++;
                            }
                        });
                    }
                }

                // The explanatory note is always printed, even when the placeholder was shown
                // above.
                column.Item().PaddingTop(12).Text("※ マスターナンバー（11/22/33）は「合計/確定値」の形（例 35/8）で表示しています。トランジットは、その年齢に作用している氏名の文字です。").FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Fixed page sequence that ignores layout settings and never adds the custom chapter.
    /// </summary>
    private static Document BuildSummary(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "要約版　鑑定書");
            // The heading list below limits the narrative pages to those named sections of
            // ReadingText.
            PdfReportComponents.AddGroupTablePage(container, ctx, "コアナンバー一覧", "6つの核となる数と今年の周期",
                lines, ["入力", "コアナンバー", "周期"]);
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "本質と活かし方",
                "あなたの軸となる数と開運の指針",
                ["総合所見", "ライフパス", "ソウル", "開運の指針"]);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, "総合所見");
        });
    }

    /// <summary>
    /// Annual edition with a fixed page order; the essence and life-cycle figure pages drop out
    /// when ChartSvgs is too short, and the calendar drops out when there is no calendar SVG.
    /// </summary>
    private static Document BuildAnnualFortune(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "年運レポート");
            // Reuses the same basic-info page as the standard edition's "basic-info" chapter.
            AddBasicInfoPage(container, request, ctx);
            PdfReportComponents.AddGroupTablePage(container, ctx, "年運（パーソナルイヤー）", "9年周期の運気の流れ",
                lines, ["年運"]);
            PdfReportComponents.AddGroupTablePage(container, ctx, "月運とピナクル", "今年の月ごとの流れと現在の人生期",
                lines, ["月運", "ピナクル", "チャレンジ"]);
            PdfReportComponents.AddGroupTablePage(container, ctx, "エッセンス（年運の発展形）",
                "氏名の文字から導く、その年の内的な成長テーマ", lines, ["エッセンス"]);
            // Needs at least seven chart SVGs, since the figure is at index 6.
            AddEssencePage(container, request, ctx);
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "運勢の読み解き",
                "9年周期に沿った運気と開運の指針",
                ["パーソナルイヤー", "ピナクル", "チャレンジ", "開運の指針"]);
            // Needs at least four chart SVGs, since the figure is at index 3.
            AddLifeCyclePage(container, request, ctx);
            AddDayCalendarPage(container, request, ctx);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, "総合所見");
        });
    }

    /// <summary>
    /// Fixed sequence like the summary edition, with compatibility-specific groups and narrative
    /// sections.
    /// </summary>
    private static Document BuildCompatibility(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;

        return Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "相性鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "コアナンバー一覧", "相性判定の基礎となる数",
                lines, ["入力", "コアナンバー", "数字分布"]);
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "相性の読み解き",
                "二人の数が織りなす関係性",
                ["総合所見", "ライフパス", "相性ペア", "ソウル", "恋愛", "結婚"]);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, "総合所見");
        });
    }

    /// <summary>
    /// Every edition uses the same fixed title, tagline, emblem character and note; only the
    /// subtitle differs, supplied by each builder.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, string subtitle)
    {
        PdfReportComponents.AddClassicCoverPage(container, ctx,
            request.CustomerName, request.Theme, request.RuleSetName,
            new PdfReportComponents.ClassicCoverContent(
                "数　秘　術　鑑　定　書",
                "―　生年月日と名前の数が照らす、あなたの本質と運気　―",
                "数",
                subtitle,
                "本書は数秘術に基づく鑑定の参考資料です。"));
    }

    /// <summary>
    /// Name, theme, rule set, fixed calculation basis and creation date as a two-column key/value
    /// table, followed by a fixed explanatory paragraph.
    /// </summary>
    private static void AddBasicInfoPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "基本情報と計算条件");

                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });

                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定テーマ", request.Theme);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", request.RuleSetName);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "計算の基準", "生年月日と名前のローマ字つづり・出生時刻と出生地は使用しません");
                    // The creation date is taken at render time from the local clock.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("数秘術は、生年月日と名前のローマ字つづりを数に置き換え、ライフパスをはじめとするコアナンバーから性質と運気の流れを読み解く占いです。マスターナンバーの扱いやつづりの取り方は流派により異なるため、本書では上記の流派設定で計算しています。名前の数はつづりに依存するため、つづりが変わると結果も変わります。")
                    .FontSize(10.5f).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Skips the whole page when there is no SVG; index 0 is required, while indexes 1 and 2 are
    /// drawn only when present.
    /// </summary>
    private static void AddChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        if (request.ChartSvgs is null || request.ChartSvgs.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "コアナンバー盤", "6つの核となる数の配置");

                column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .AlignCenter().Width(380)
                    .Svg(request.ChartSvgs[0]);

                // List length decides which extra figures appear: two SVGs add the personal-year
                // cycle, three or more also add the timeline.
                if (request.ChartSvgs.Count > 1)
                {
                    column.Item().PaddingTop(14).Column(col =>
                    {
                        col.Item().Text("パーソナルイヤー周期（9年サイクル）").FontSize(11).SemiBold().FontColor(p.Navy);
                        col.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(8)
                            .Svg(request.ChartSvgs[1]);
                    });
                }

                if (request.ChartSvgs.Count > 2)
                {
                    column.Item().PaddingTop(14).Column(col =>
                    {
                        col.Item().Text("ピナクルとチャレンジのタイムライン").FontSize(11).SemiBold().FontColor(p.Navy);
                        col.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(8)
                            .Svg(request.ChartSvgs[2]);
                    });
                }

                column.Item().PaddingTop(10).Text("※ 図はコアナンバーから自動生成したものです。期間の区切りや還元規則は流派により異なります。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Count must exceed 5 because indexes 4 and 5 are drawn; a list of exactly five SVGs gives no
    /// page.
    /// </summary>
    private static void AddAdvancedChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        if (request.ChartSvgs is null || request.ChartSvgs.Count <= 5)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "詳細チャート図", "包含表（数字の過不足）と表現の四分野");

                column.Item().PaddingTop(10).Text("包含表（お名前に現れる1〜9の数）").FontSize(11).SemiBold().FontColor(p.Navy);
                // Index 4 is the inclusion table, centred at a fixed width of 360 pt.
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .AlignCenter().Width(360)
                    .Svg(request.ChartSvgs[4]);

                column.Item().PaddingTop(14).Text("表現の四分野（カラダ＝身体・アタマ＝精神・ココロ＝感情・ヒラメキ＝直感／棒の右の数字＝文字数 - 還元値）").FontSize(11).SemiBold().FontColor(p.Navy);
                // Index 5 is drawn at full column width.
                column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(10)
                    .Svg(request.ChartSvgs[5]);

                column.Item().PaddingTop(10).Text("※ 欠落（出現0）はカルミックレッスン、突出はヒドゥンパッションに対応します。四分野の文字配当はDecoz式の代表配当です。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Only index 7 is used, but the list must still hold at least eight entries.
    /// </summary>
    private static void AddNumberWheelPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        if (request.ChartSvgs is null || request.ChartSvgs.Count <= 7)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ナンバーマップ", "6つのコアナンバーと架け橋・パーソナルイヤーを円環に配置した可視化図");

                // The wheel is centred at 380 pt, the same width as the core-number board.
                column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .AlignCenter().Width(380)
                    .Svg(request.ChartSvgs[7]);

                // Legend swatches use the palette's Navy and Gold; the third swatch is a fixed
                // colour that the theme does not change.
                column.Item().PaddingTop(12).Row(r =>
                {
                    r.AutoItem().Height(10).Width(16).Background(p.Navy);
                    r.ConstantItem(6);
                    r.AutoItem().Text("コアナンバー（濃色）").FontSize(8.8f).FontColor(p.SubInk);
                    r.ConstantItem(14);
                    r.AutoItem().Height(10).Width(16).Background(p.Gold);
                    r.ConstantItem(6);
                    r.AutoItem().Text("マスターナンバー（11・22・33）").FontSize(8.8f).FontColor(p.SubInk);
                    r.ConstantItem(14);
                    r.AutoItem().Height(10).Width(16).Background("#C7B896");
                    r.ConstantItem(6);
                    r.AutoItem().Text("現在のパーソナルイヤー（外周）").FontSize(8.8f).FontColor(p.SubInk);
                });

                column.Item().PaddingTop(8).Text("点線は架け橋（ライフパス↔ディスティニー、ソウル↔パーソナリティ）を示します。")
                    .FontSize(9).FontColor(p.Navy);
                column.Item().PaddingTop(4).Text("※ 本図は本ソフト独自の可視化であり、特定の流派に基づく伝統的な図法ではありません。各数の位置は、その数を1桁（マスターナンバーは還元途中の桁）まで還元した値に対応します。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Always renders one page: a three-column step table (widths in the ratio 2:3:4) from the
    /// calculation-guide group, or a placeholder when that group is empty.
    /// </summary>
    private static void AddCalculationGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var rows = request.SummaryLines.Where(l => l.Group == "計算ガイド").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "計算の完全ガイド", "コアナンバーがどのように導き出されたか、7つの手順で確認できます");

                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f);
                }
                else
                {
                    column.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(2);
                            cols.RelativeColumn(3);
                            cols.RelativeColumn(4);
                        });

                        table.Header(header =>
                        {
                            foreach (var h in new[] { "手順", "ルール", "計算と結果" })
                            {
                                header.Cell().Background(p.Navy).Padding(5).Text(h).FontSize(9.5f).SemiBold().FontColor(Colors.White);
                            }
                        });

                        // Manual counter because rows are enumerated with foreach; it drives the
                        // same PremiumInnerPages-gated striping as the pinnacle tables.
                        var i = 0;
                        foreach (var row in rows)
                        {
                            var background = ctx.PremiumInnerPages && (i % 2 == 1) ? p.Washi : "#FFFFFF";
                            table.Cell().Background(background).BorderBottom(1).BorderColor(p.Line).Padding(5)
                                .Text(row.Label).FontSize(9.3f).SemiBold().FontColor(p.Navy);
                            table.Cell().Background(background).BorderBottom(1).BorderColor(p.Line).Padding(5)
                                .Text(row.Value).FontSize(8.8f).FontColor(p.Ink).LineHeight(1.5f);
                            table.Cell().Background(background).BorderBottom(1).BorderColor(p.Line).Padding(5)
                                .Text(row.Note).FontSize(8.8f).FontColor(p.Ink).LineHeight(1.5f);
                            i++;
                        }
                    });
                }

                column.Item().PaddingTop(12).Text("※ 数値はすべて実際の計算結果です。ルールの説明は数秘術の通俗的な計算規則の要約（参考値）です。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Count must exceed 6 because the essence figure is at index 6.
    /// </summary>
    private static void AddEssencePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        if (request.ChartSvgs is null || request.ChartSvgs.Count <= 6)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "エッセンス＆トランジット年表", "氏名の文字から導く、年ごとの内的な成長テーマ");

                column.Item().PaddingTop(12).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(10)
                    .Svg(request.ChartSvgs[6]);

                column.Item().PaddingTop(10).Text("※ 折れ線はエッセンス数、下段はその年に作用している文字（トランジット）、赤丸は現在の年齢です。氏名の各文字を数値ぶんの年数だけ滞在させて算出します。パーソナルイヤー（外側の流れ）と重ねてお読みください。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Count must exceed 3 because the life-cycle figure is at index 3.
    /// </summary>
    private static void AddLifeCyclePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        if (request.ChartSvgs is null || request.ChartSvgs.Count <= 3)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "生涯ライフサイクル年表", "0〜90歳のパーソナルイヤーの波とピナクル・チャレンジ");

                column.Item().PaddingTop(12).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(10)
                    .Svg(request.ChartSvgs[3]);

                column.Item().PaddingTop(10).Text("※ 上段はパーソナルイヤー（9年周期）の波、中段はピナクル、下段はチャレンジ、縦の点線は現在の年齢です。期間の区切り・還元規則は流派により異なります。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// A null, empty or whitespace-only calendar SVG skips the page, in both the standard and
    /// annual editions.
    /// </summary>
    private static void AddDayCalendarPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        if (string.IsNullOrWhiteSpace(request.DayCalendarSvg))
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subheading falls back to fixed text when DayCalendarTitle is null; an empty
                // string is used as given.
                PdfReportComponents.AddHeading(column, ctx, "日運カレンダー", request.DayCalendarTitle ?? "各日のパーソナルデーと吉日の目安");

                column.Item().PaddingTop(12).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(10)
                    .Svg(request.DayCalendarSvg);

                // The first three legend colours are fixed, while the master-day entry follows the
                // theme's Gold.
                column.Item().PaddingTop(10).Row(row =>
                {
                    row.AutoItem().Text("◎ 動く日").FontSize(9.5f).FontColor("#1F9D57");
                    row.ConstantItem(16);
                    row.AutoItem().Text("○ 育てる日").FontSize(9.5f).FontColor("#2F77C7");
                    row.ConstantItem(16);
                    row.AutoItem().Text("△ 整える日").FontSize(9.5f).FontColor("#D8943B");
                    row.ConstantItem(16);
                    row.AutoItem().Text("☆ マスターの日").FontSize(9.5f).FontColor(p.Gold);
                });

                column.Item().PaddingTop(8).Text("※ ご本人のパーソナルデー（数秘術の9年・9月・9日周期）から算出した個人化の目安です（暦注・方位は含みません）。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Pairs a layout key with a callback that appends zero or more pages to the document; the key
    /// is what saved chapter settings refer to.
    /// </summary>
    private sealed record ChapterDescriptor(string Key, Action<IDocumentContainer> Render);
}
