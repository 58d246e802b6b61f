/*
 * Validates a monthly report request, gathers the month's numbers, turning points and daily
 * values, and renders them into a six-section PDF, returning where it was written. Export is the
 * only entry point: it checks the request, registers fonts, builds one shared PdfReportContext,
 * and computes every value before any page is composed. The six Add*Page methods are static and
 * read only their arguments, so they share nothing but that context and its palette. Their call
 * order inside Document.Create is the section order in the output. After generation, the page
 * count and size are read back from the written file rather than predicted.
 */
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NumerologyPro.Pdf;

/// <summary>
/// Holds only the calculation engine as instance state; all rendering helpers are static and
/// stateless.
/// </summary>
public sealed class MonthlyDeepReportPdfExporter : IMonthlyDeepReportPdfExporter
{
    /// <summary>
    /// Engine handed to both the change-timeline builder and the lucky-day calculator, so both
    /// sections are computed by the same engine.
    /// </summary>
    private INumerologyCalculationEngine _engine;
    /// <summary>
    /// Font files looked up under resources/fonts beside the application's base directory and
    /// registered under FontName.
    /// </summary>
    private static readonly string[] BundledFontFiles = ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];
    /// <summary>
    /// Family name used when registering the bundled fonts and then carried into the context that
    /// every page receives.
    /// </summary>
    private const string FontName = "NumerologyMincho";
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Indexed by (int)DayOfWeek, so the order must stay Sunday-first: Sunday is 0 and maps to the
    /// first entry, Saturday is 6 and maps to the last.
    /// </summary>
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    public MonthlyDeepReportPdfExporter(INumerologyCalculationEngine engine)
    {
        _engine = engine;
    }

    public MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request)
    {
        // All checks run before the directory is created or any file is touched, so a rejected
        // request leaves no side effects.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }
        // Guards the DateOnly and DaysInMonth calls below, which would otherwise throw for month 0
        // or 13. Year is not checked here, so a year outside 1–9999 surfaces from those calls as
        // an ArgumentOutOfRangeException instead.
        if (request.Month < 1 || request.Month > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "月は1〜12で指定してください。");
        }

        // Has no effect when the directory already exists, and it must run before GeneratePdf
        // writes into it.
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // One context is shared by every page. A missing profile falls back to the default
        // branding, and the two trial strings travel with IsTrial so the shared components can
        // mark trial copies.
        var ctx = new PdfReportContext(
            request.Profile ?? NumerologyBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");
        var chart = request.PersonChart;
        // The month bounds are exact calendar days. For 2024 and month 2 this gives 2024-02-01 to
        // 2024-02-29; for 2025 it gives 2025-02-01 to 2025-02-28.
        var monthStart = new DateOnly(request.Year, request.Month, 1);
        var monthEnd = new DateOnly(request.Year, request.Month, DateTime.DaysInMonth(request.Year, request.Month));
        // The chart's stored personal month is used as is and is not recomputed from
        // request.Year/Month, so the caller must supply a chart that matches the requested month.
        var personalMonth = chart.PersonalMonth;
        // The universal month is derived from the first day of the requested month together with
        // the chart's profile, independently of the personal chart values.
        var universalMonth = UniversalNumberCalculator.For(monthStart, chart.Profile).UniversalMonth;
        // The window passed in starts one day before the month. For March 2025 it runs from
        // 2025-02-28 to 2025-03-31, and the resulting event count feeds the cover page while the
        // list feeds the overview.
        var changeEvents = NumerologyChangeTimelineBuilder.Build(_engine, chart, monthStart.AddDays(-1), monthEnd);
        var days = LuckyDayCalculator.ForMonth(_engine, chart, request.Year, request.Month);
        // Weeks are built from the same day list that the daily table uses, so the weekly and
        // daily pages never disagree about a day's value or mark.
        var weeks = MonthlyWeekGrouper.GroupByWeek(days);

        // Every page is added in this fixed order, so reordering these calls reorders the report.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, personalMonth, universalMonth, changeEvents.Count);
            AddOverviewPage(container, ctx, request, personalMonth, universalMonth, changeEvents);
            AddWeeklyRhythmPage(container, ctx, request, weeks);
            AddDailyDetailPage(container, ctx, request, days);
            AddGuidancePage(container, ctx, personalMonth);
            AddClosingPage(container, ctx, request);
        });

        // The local timestamp, accurate to the second, keeps repeated exports apart. For example,
        // customer "A" for March 2025 at 09:30:00 gives "A_20250301_093000_月間深掘りレポート_2025年3月.pdf"
        // before MakeSafeFileName adjusts it.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_月間深掘りレポート_{request.Year}年{request.Month}月.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);

        // Long tables can overflow onto further pages, so the count is read from the finished file
        // instead of being assumed to be six.
        int pageCount = PdfPageCounter.Count(filePath);
        long fileSize = new FileInfo(filePath).Length;
        // DateTimeOffset.Now is a separate clock read from the one used in the file name, so the
        // two can differ slightly.
        return new MonthlyDeepReportPdfResult(filePath, fileSize, pageCount, DateTimeOffset.Now, $"{request.Year}年{request.Month}月の月間深掘りレポートを作成しました。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, CoreNumber personalMonth, CoreNumber universalMonth, int changeEventCount)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月間深掘りレポート", $"{request.Year}年{request.Month}月　{ctx.Profile.Brand}");
                column.Item().PaddingTop(20).AlignCenter().Text($"{request.Year}年{request.Month}月").FontSize(38).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(4).AlignCenter().Text("を1か月ぶん深掘り").FontSize(12).FontColor(p.SubInk);
                column.Item().PaddingTop(30).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                // A fixed 150-point label column leaves the rest of the width for the values.
                column.Item().PaddingTop(18).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(150);
                        columns.RelativeColumn();
                    });
                    // The period end is the month's length. For February 2023 this reads
                    // "2023年2月1日〜28日".
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", $"{request.Year}年{request.Month}月1日〜{DateTime.DaysInMonth(request.Year, request.Month)}日");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "収録内容", "この月の概観・週別リズム・日別詳細表・月間の過ごし方");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "パーソナルマンス", personalMonth.Label);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "世界月（UM）", universalMonth.Label);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "この月に起こる変わり目", $"{changeEventCount} 件");
                    // The creation date uses the local clock at render time and is not a value
                    // from the request.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text("本レポートは、年間開運手帳とは別に、この1か月だけを深く読むための資料です。パーソナルマンス・世界月・日々のパーソナルデーといった数秘術の枠内の計算のみを扱い、吉凶を断定するものではありません。").FontSize(9.6f).LineHeight(1.65f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddOverviewPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, CoreNumber personalMonth, CoreNumber universalMonth, IReadOnlyList<NumerologyChangeEvent> changeEvents)
    {
        PdfPalette p = ctx.Palette;
        // The ja-JP culture makes "ddd" in the date format print Japanese weekday abbreviations.
        var jaJp = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "この月の概観", $"{request.Year}年{request.Month}月のパーソナルマンス・世界月・変わり目");
                column.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text("パーソナルマンス").FontSize(10).FontColor(p.SubInk);
                        left.Item().PaddingTop(2).Text(personalMonth.Label).FontSize(22).Bold().FontColor(p.Navy);
                        left.Item().PaddingTop(2).Text(NumberCatalog.Theme(personalMonth.Value)).FontSize(9.6f);
                    });
                    row.RelativeItem().Column(right =>
                    {
                        right.Item().Text("世界月（UM）").FontSize(10).FontColor(p.SubInk);
                        right.Item().PaddingTop(2).Text(universalMonth.Label).FontSize(22).Bold().FontColor(p.Navy);
                        right.Item().PaddingTop(2).Text(NumberCatalog.Theme(universalMonth.Value)).FontSize(9.6f);
                    });
                });
                column.Item().PaddingTop(6).Text("世界月は個人によらない「世の中の流れ」の参考値です（世界数暦と同じ計算）。パーソナルマンスと重ねてご覧ください。").FontSize(8.6f).FontColor(p.SubInk);
                column.Item().PaddingTop(20).Text("この月に起こる変わり目").FontSize(11).SemiBold().FontColor(p.Navy);
                // With no events, a note replaces the table. The return leaves only this column
                // lambda, so the footer below is still added.
                if (changeEvents.Count == 0)
                {
                    column.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text("この月には、パーソナルイヤー・パーソナルマンス・ピナクル・チャレンジ・エッセンス・世界数の変わり目はありません。").FontSize(9.6f).LineHeight(1.6f);
                    return;
                }
                // Two fixed columns hold the date and category, and the remaining width is split
                // 1.1 to 1.6 between title and detail.
                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.35f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(78);
                        columns.ConstantColumn(64);
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(1.6f);
                    });
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "日付", "区分", "内容", "補足" })
                        {
                            header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                        }
                    });
                    for (int i = 0; i < changeEvents.Count; i++)
                    {
                        var ev = changeEvents[i];
                        // Rows are striped starting with white, so index 0 is white, index 1 uses
                        // the washi colour, and the pattern alternates from there.
                        string bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(ev.Date.ToString("yyyy/M/d(ddd)", jaJp)).FontSize(8.6f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(ev.Category).FontSize(8.8f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(ev.Title).FontSize(8.6f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(ev.Detail).FontSize(8.3f).FontColor(p.SubInk);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddWeeklyRhythmPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, IReadOnlyList<MonthlyWeekBlock> weeks)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "週別リズム", "週ごとのパーソナルデーの並びと、◎○の日の目安");
                // Week label, "◎○" count and "☆" column are fixed widths, so the day sequence
                // column absorbs whatever width remains.
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(110);
                        columns.RelativeColumn(2.4f);
                        columns.ConstantColumn(58);
                        columns.ConstantColumn(70);
                    });
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "週", "日ごとのPD値とマーク（日付順）", "◎○の日数", "☆の日" })
                        {
                            header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                        }
                    });
                    for (int i = 0; i < weeks.Count; i++)
                    {
                        var w = weeks[i];
                        string bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        string daysText = string.Join("　", w.Days.Select(d => $"{d.Date.Day}日:{d.PersonalDayValue}{d.Mark}"));
                        // The master-day column shows a dash for weeks without master days.
                        // Otherwise it lists day numbers such as "11日・22日".
                        string masters = w.MasterDays.Count == 0 ? "—" : string.Join("・", w.MasterDays.Select(d => $"{d}日"));
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(w.Label).FontSize(8.6f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(daysText).FontSize(8.2f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text($"{w.GoodDayCount}日").FontSize(8.6f).SemiBold().FontColor("#1F9D57");
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(masters).FontSize(8.2f).FontColor(p.Gold);
                    }
                });
                column.Item().PaddingTop(10).Text("※ 週は日曜始まり・土曜締めのカレンダー週です。◎=始める・動く日／○=育てる・つなぐ日／☆=マスターナンバーの日。日別の詳細（デー・キーワード・補足）は次ページの日別詳細表をご覧ください。").FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDailyDetailPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, IReadOnlyList<LuckyDay> days)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "日別詳細表", $"{request.Year}年{request.Month}月　{days.Count}日分");
                // Six columns with a tight 1.15 line height fit a full month of rows; only the
                // keyword and note columns stretch.
                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(28);
                        columns.ConstantColumn(26);
                        columns.ConstantColumn(46);
                        columns.ConstantColumn(26);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1.6f);
                    });
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "日", "曜", "デー", "印", "キーワード", "補足" })
                        {
                            header.Cell().Background(p.Navy).Padding(3).Text(label).FontColor(Colors.White).FontSize(8.2f).SemiBold();
                        }
                    });
                    for (int i = 0; i < days.Count; i++)
                    {
                        var d = days[i];
                        // Master-day highlighting takes precedence over striping, so a master day
                        // on an odd row still gets the pale gold background.
                        string bg = d.IsMasterDay ? "#FBF3DC" : i % 2 == 1 ? p.Washi : "#FFFFFF";
                        // Any mark other than the three listed, including "△" or an empty mark,
                        // falls through to the orange colour.
                        string markColor = d.Mark switch
                        {
                            "◎" => "#1F9D57",
                            "○" => "#2F77C7",
                            "☆" => p.Gold,
                            _ => "#D8943B",
                        };
                        // Cells are added in column order. Six cells per day must match the six
                        // column definitions, or the rows will shift.
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.4f).Text(d.Date.Day.ToString()).FontSize(8.2f);
                        // The cast relies on DayOfWeek running Sunday = 0 to Saturday = 6. This
                        // keeps the index inside the seven-entry array.
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.4f).Text(Weekdays[(int)d.Date.DayOfWeek]).FontSize(8.2f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.4f).Text(d.PersonalDayLabel).FontSize(8.4f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.4f).Text(d.Mark).FontSize(9.4f).Bold().FontColor(markColor);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.4f).Text(d.Keyword).FontSize(7.6f);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.4f).Text(d.Note).FontSize(7.4f).FontColor(p.SubInk);
                    }
                });
                column.Item().PaddingTop(8).Text("◎=始める・動く日（1/5/8・ライフパス共鳴日）／○=育てる・つなぐ日（2/3/6）／△=整える・休む日（4/7/9）／☆=マスターナンバーの日。").FontSize(8.2f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddGuidancePage(IDocumentContainer container, PdfReportContext ctx, CoreNumber personalMonth)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月間の過ごし方", $"パーソナルマンス {personalMonth.Label} の意味");
                // Theme, keywords, meaning and guide are all looked up by the personal month's
                // numeric value, so the whole page follows that one number.
                column.Item().PaddingTop(12).Text(NumberCatalog.Theme(personalMonth.Value)).FontSize(15).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Text(NumberCatalog.Keywords(personalMonth.Value)).FontSize(9.8f).FontColor(p.SubInk);
                column.Item().PaddingTop(10).Text(NumberCatalog.Meaning(personalMonth.Value)).FontSize(10.5f).LineHeight(1.75f);
                column.Item().PaddingTop(20).Text("過ごし方の指針").FontSize(11).SemiBold().FontColor(p.Navy);
                // The guide text comes from the catalog's personal-year entry for the same number;
                // the footnote below tells the reader it is applied to the month.
                column.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text(NumberCatalog.PersonalYearGuide(personalMonth.Value)).FontSize(10).LineHeight(1.7f);
                column.Item().PaddingTop(6).Text("※ 上記の指針は、数秘術の同じ数（パーソナルナンバー）に共通して使われる既存のカタログ文を、このパーソナルマンスの数にそのまま当てはめたものです。文中の「年」という表記も、この数が持つテーマの強さの目安として、この1か月の過ごし方の参考としてお読みください。").FontSize(8.2f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request)
    {
        PdfPalette p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // Passing null as the subtitle leaves this heading with only its title.
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                // The customer name and the requested year and month are interpolated straight
                // into the text, so the closing page always names the same period as the cover.
                column.Item().PaddingTop(12).Text($"本レポートは、{request.CustomerName} 様の{request.Year}年{request.Month}月について、" +
                    "パーソナルマンス・世界月・日々のパーソナルデーの巡りを、数秘術の枠内の既存計算だけで整理したものです。吉凶を断定するものではなく、" +
                    "この1か月の過ごし方の目安としてご活用ください。").FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, followed on a new line by the fixed
                // no-reproduction notice, so the notice appears whatever profile is chosen.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
