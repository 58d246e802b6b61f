/*
 * Builds a year-long planner PDF for one customer. Export validates the request, registers the
 * bundled fonts, and computes the year's numbers and twelve months of day data through the
 * calculation engine. QuestPDF then lays out a cover, a usage page, a yearly overview, one page
 * per month and a closing page, in that order. Every page builder is static and receives the
 * shared PdfReportContext, which carries the profile, theme palette, font name and trial labels,
 * so all pages share one style. After the file is written, its page count is read back from disk
 * and returned with the path and size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FortuneKit.Pdf;
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Services;
using NumerologyPro.Core.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NumerologyPro.Pdf;

/// <summary>年間開運手帳PDFを作成する。</summary>
public sealed class KaiunTechoPdfExporter : IKaiunTechoPdfExporter
{
    /// <summary>
    /// Family alias that the bundled font files are registered under in Export and that the report
    /// context hands to every page, so both uses must name the same string.
    /// </summary>
    private const string FontName = "NumerologyMincho";
    private const bool IsPremiumBuild = true;

    private readonly INumerologyCalculationEngine _engine;

    /// <summary>
    /// Looked up under resources/fonts beside the application binaries, and registered before any
    /// page is laid out.
    /// </summary>
    private static readonly string[] BundledFontFiles =
        {
            "ShipporiMincho-Medium.ttf",
            "ShipporiMincho-SemiBold.ttf",
            "ShipporiMincho-Bold.ttf",
        };

    /// <summary>
    /// Ordered Sunday first so DayOfWeek's numeric value (Sunday = 0) can index it directly in the
    /// month table.
    /// </summary>
    private static readonly string[] Weekdays = { "日", "月", "火", "水", "木", "金", "土" };

    public KaiunTechoPdfExporter(INumerologyCalculationEngine engine)
    {
        _engine = engine;
    }

    public KaiunTechoPdfResult Export(KaiunTechoPdfRequest request)
    {
        // Both checks run before any directory or font work, so a rejected request leaves nothing
        // on disk.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Creates missing parent folders as well and does nothing if the folder already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        // Must happen before GeneratePdf, which renders every text run in FontName.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // Without a profile the default branding is used; the profile supplies the brand shown on
        // the cover and the disclaimer on the closing page.
        var profile = request.Profile ?? NumerologyBranding.DefaultProfile;
        var theme = NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId);
        var trialWatermarkText = "体験版\u3000SAMPLE";
        var trialLabelText = "【体験版・SAMPLE】 ";
        var ctx = new PdfReportContext(profile, request.IsTrial, FontName, theme, trialWatermarkText, trialLabelText);

        var chart = request.PersonChart;
        // The plain difference of calendar years, ignoring whether the birthday has passed,
        // clamped at zero. A birth year 35 years before the requested year gives 35 for the whole
        // year, and a requested year before the birth year gives 0.
        var age = Math.Max(0, request.Year - chart.Input.BirthDate.Year);
        // Asks for a one-year series starting at the requested year and keeps its single entry.
        var personalYear = _engine.PersonalYearSeries(chart, request.Year, 1)[0];
        var essence = EssenceTransitCalculator.ForAge(chart, age);
        // Takes the first pinnacle whose age range contains age, where a null EndAge means
        // open-ended. No match yields null, which the overview page shows as a no-data line.
        var pinnacle = chart.Pinnacles.FirstOrDefault(pin => age >= pin.StartAge && (pin.EndAge is null || age <= pin.EndAge));

        // All month data is computed here, outside the layout callback, so Document.Create only
        // reads ready values.
        var months = new List<(int Month, CoreNumber PersonalMonth, IReadOnlyList<LuckyDay> Days)>(12);
        for (var m = 1; m <= 12; m++)
        {
            // The chart is recomputed as of the first of each month only to read that month's
            // personal month number.
            var monthChart = _engine.Compute(chart.Input, chart.Profile, new DateOnly(request.Year, m, 1));
            IReadOnlyList<LuckyDay> days = LuckyDayCalculator.ForMonth(_engine, chart, request.Year, m);
            months.Add((m, monthChart.PersonalMonth, days));
        }

        // Pages are added in reading order: cover, usage, overview, January through December,
        // closing.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            AddUsagePage(container, ctx);
            AddYearOverviewPage(container, ctx, request, age, personalYear, essence, pinnacle);
            foreach (var month in months)
            {
                AddMonthPage(container, ctx, request, month.Month, month.PersonalMonth, month.Days);
            }

            AddClosingPage(container, ctx, request);
        });

        // The local timestamp to the second gives repeated exports for the same customer and year
        // distinct names.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_年間開運手帳_{request.Year}年.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);

        // Read from the written file rather than assumed, because QuestPDF carries an overflowing
        // month table onto a further page; without overflow the total is 1+1+1+12+1 = 16.
        var pageCount = PdfPageCounter.Count(path);
        var fileSize = new FileInfo(path).Length;
        return new KaiunTechoPdfResult(path, fileSize, pageCount, DateTimeOffset.Now, $"{request.Year}年の年間開運手帳を作成しました。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間開運手帳", $"{request.Year}年　{ctx.Profile.Brand}");

                column.Item().PaddingTop(30).AlignCenter().Text($"{request.Year}").Bold().FontSize(48).FontColor(p.Navy);
                column.Item().PaddingTop(6).AlignCenter().Text("年の手帳").FontSize(13).FontColor(p.SubInk);

                column.Item().PaddingTop(40).AlignCenter().Text($"{request.CustomerName}\u3000様").Bold().FontSize(20).FontColor(p.Navy);
                column.Item().PaddingTop(30).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                // Reads the clock separately from the file name in Export, so the two can disagree
                // if the export straddles midnight.
                column.Item().PaddingTop(16).AlignCenter().Text($"作成日\u3000{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddUsagePage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "この手帳の使い方");
                column.Item().PaddingTop(14).Text("この手帳は、1年間の運気の流れをおおまかにつかみ、日々のメモに活かしていただくためのものです。"
                    + "年間概観のページには今年のパーソナルイヤー・エッセンス・該当するピナクル期を、各月のページには、"
                    + "その月のパーソナルマンスと日別のパーソナルデー・目安の吉凶を記しています。"
                    + "断定的な吉凶ではなく、無理をしすぎないための目安としてご覧ください。").FontSize(10.5f).LineHeight(1.7f);

                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Column(box =>
                {
                    box.Item().Text("表記の見方").SemiBold().FontSize(11).FontColor(p.Navy);
                    // These symbols must match the marks that AddMonthPage colours.
                    box.Item().PaddingTop(6).Text("◎=始める・動く日（1/5/8・ライフパス共鳴日）／○=育てる・つなぐ日（2/3/6）／△=整える・休む日（4/7/9）／☆=マスターナンバーの日").FontSize(9.6f);
                    box.Item().PaddingTop(4).Text("数秘術の枠内で算出します（暦注・六曜・方位は扱いません）。").FontSize(9.6f);
                });

                column.Item().PaddingTop(16).Text("各ページ下段には、メモ欄を設けています。予定や気づきを書き込んでご活用ください。").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Shows personal year and essence side by side, then the personal year guide and the pinnacle
    /// chosen in Export, or a fallback line when none matched.
    /// </summary>
    private static void AddYearOverviewPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        KaiunTechoPdfRequest request,
        int age,
        PersonalYearPoint personalYear,
        EssenceYear essence,
        PinnacleEntry? pinnacle)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年の年間概観", $"{age}歳の1年間");

                column.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text("パーソナルイヤー").FontSize(10).FontColor(p.SubInk);
                        left.Item().PaddingTop(2).Text(personalYear.Number.Label).Bold().FontSize(20).FontColor(p.Navy);
                        left.Item().PaddingTop(2).Text(NumberCatalog.Theme(personalYear.Number.Value)).FontSize(9.6f);
                    });
                    row.RelativeItem().Column(right =>
                    {
                        right.Item().Text("エッセンス").FontSize(10).FontColor(p.SubInk);
                        right.Item().PaddingTop(2).Text(essence.Essence.Label).Bold().FontSize(20).FontColor(p.Navy);
                        right.Item().PaddingTop(2).Text($"トランジット {essence.TransitLabel}").FontSize(9.6f);
                    });
                });

                column.Item().PaddingTop(18).Text("今年の過ごし方の指針").SemiBold().FontSize(11).FontColor(p.Navy);
                column.Item().PaddingTop(6).Text(NumberCatalog.PersonalYearGuide(personalYear.Number.Value)).FontSize(10).LineHeight(1.6f);

                column.Item().PaddingTop(18).Text("該当するピナクル期").SemiBold().FontSize(11).FontColor(p.Navy);
                if (pinnacle is null)
                {
                    column.Item().PaddingTop(6).Text("該当するピナクル期のデータがありません。").FontSize(10).FontColor(p.SubInk);
                }
                else
                {
                    column.Item().PaddingTop(6).Text($"第{pinnacle.Index}期（{pinnacle.PeriodLabel}）\u3000{pinnacle.Number.Label}\u3000{NumberCatalog.Theme(pinnacle.Number.Value)}").SemiBold().FontSize(11).FontColor(p.Enji);
                    column.Item().PaddingTop(4).Text(NumberCatalog.PinnacleGuide(pinnacle.Number.Value)).FontSize(10).LineHeight(1.6f);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddMonthPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        KaiunTechoPdfRequest request,
        int month,
        CoreNumber personalMonth,
        IReadOnlyList<LuckyDay> days)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{month}月", "パーソナルマンス " + personalMonth.Label + "\u3000" + NumberCatalog.Theme(personalMonth.Value));

                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    // The four fixed columns take 28+28+46+28 = 130 points, and the note column
                    // gets whatever width is left.
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(28);
                        c.ConstantColumn(28);
                        c.ConstantColumn(46);
                        c.ConstantColumn(28);
                        c.RelativeColumn();
                    });

                    // QuestPDF repeats table headers on each page when the table spills over.
                    table.Header(header =>
                    {
                        foreach (var heading in new[] { "日", "曜", "デー", "吉凶", "補足" })
                        {
                            header.Cell().Background(p.Navy).Padding(3).Text(heading).FontColor(Colors.White).SemiBold().FontSize(8.4f);
                        }
                    });

                    for (var i = 0; i < days.Count; i++)
                    {
                        var day = days[i];
                        // Master days are highlighted regardless of position. Other rows
                        // alternate: indexes 1, 3, 5 (the second, fourth and sixth entries) get
                        // the washi tint, and even indexes stay white.
                        var background = day.IsMasterDay ? "#FBF3DC" : (i % 2 == 1 ? p.Washi : "#FFFFFF");
                        // ◎ is green, ○ blue and ☆ gold; every other mark, △ included, falls
                        // through to orange.
                        var markColor = day.Mark switch
                        {
                            "◎" => "#1F9D57",
                            "○" => "#2F77C7",
                            "☆" => p.Gold,
                            _ => "#D8943B",
                        };

                        // Each row writes exactly five cells in column order. The table fills
                        // cells left to right, so a missing or extra cell would shift every later
                        // row.
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(day.Date.Day.ToString()).FontSize(8.4f);
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(Weekdays[(int)day.Date.DayOfWeek]).FontSize(8.4f);
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(day.PersonalDayLabel).SemiBold().FontSize(8.6f).FontColor(p.Navy);
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(day.Mark).Bold().FontSize(9.6f).FontColor(markColor);
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(day.Note).FontSize(7.8f);
                    }
                });

                column.Item().PaddingTop(10).Text("メモ").SemiBold().FontSize(10).FontColor(p.Navy);
                // Empty text inside a fixed 70-point bordered box leaves a blank writing area.
                column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Height(70).Padding(6).Text("").FontSize(9);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Lays out a 360-point blank memo box, then the profile's disclaimer with a fixed
    /// no-reproduction line appended after a line break.
    /// </summary>
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "巻末メモ");
                column.Item().PaddingTop(10).Border(1).BorderColor(p.Line).Height(360).Padding(10).Text("").FontSize(10);
                column.Item().PaddingTop(16).Text("免責事項").SemiBold().FontSize(11).FontColor(p.Enji);
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
