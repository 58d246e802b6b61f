/*
 * Builds the yearly world-number calendar PDF. Export checks the output folder, registers the
 * bundled fonts, chooses the theme and calculation profile, then adds the pages in a fixed order:
 * cover, January to December, closing page. The page builders share only the PdfReportContext and
 * the CalculationProfile. Every number shown comes from UniversalNumberCalculator.For with that
 * profile, and its text theme comes from NumberCatalog.Theme. After the file is written, it is
 * read back to get the page count and size for the result.
 */
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FortuneKit.Pdf;

namespace NumerologyPro.Pdf;

public sealed class UniversalCalendarPdfExporter : IUniversalCalendarPdfExporter
{
    private const string FontName = "NumerologyMincho";
    private const bool IsPremiumBuild = true;
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the array must start with the Sunday
    /// character.
    /// </summary>
    private static readonly string[] Weekdays = ["日", "月", "火", "水", "木", "金", "土"];

    public UniversalCalendarPdfResult Export(UniversalCalendarPdfRequest request)
    {
        // Null, empty or whitespace-only paths are rejected before any folder is created or any
        // font is loaded.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        // Must run before Document.Create, because every text style in the pages refers to
        // FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        var profile = request.Profile ?? NumerologyBranding.DefaultProfile;
        var ctx = new PdfReportContext(profile, request.IsTrial, FontName,
            NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialFooterText: "体験版　SAMPLE",
            TrialLabel: "【体験版・SAMPLE】 ");
        // When the caller gives no profile, this fixed default is used, so requests without one
        // always get the same numbers for a given year.
        var calcProfile = request.CalcProfile ?? new CalculationProfile("STANDARD_JP", "ピタゴラス式標準",
            LetterMapMode.Pythagorean, MasterNumberMode.Keep112233, YClassificationMode.AlwaysConsonant,
            LifePathMethod.DigitSumAll, KarmicDebtMode.Detect, BirthdayNumberMode.PreserveMaster,
            PersonalCycleMode.PreserveMaster);
        // Only the UniversalYear of this January 1 result is used, on the cover. Month and day
        // values come from separate per-date calls on the month pages.
        var yearFirst = UniversalNumberCalculator.For(new DateOnly(request.Year, 1, 1), calcProfile);

        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request.Year, yearFirst);
            for (var month = 1; month <= 12; month++) AddMonthPage(container, ctx, request.Year, month, calcProfile);
            AddClosingPage(container, ctx);
        });

        // The name carries the local time to the second, so repeated exports normally get distinct
        // files. Two exports in the same second would target the same path.
        var fileName = PdfReportComponents.MakeSafeFileName($"世界数暦_{request.Year}年_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);
        // The count is read from the written file rather than assumed to be 14, because a month
        // table that does not fit on one page flows onto another.
        var pageCount = PdfPageCounter.Count(filePath);
        var fileSize = new FileInfo(filePath).Length;
        return new UniversalCalendarPdfResult(filePath, fileSize, pageCount, DateTimeOffset.Now, $"世界数暦（{request.Year}年）を作成しました。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, int year, UniversalNumbers yearFirst)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "世界数暦", $"{year}年　個人によらない「世の中の流れ」の暦（世界年・世界月・世界日）");
                column.Item().PaddingTop(24).AlignCenter().Text(year.ToString()).FontSize(56).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(4).AlignCenter().Text("年").FontSize(14).FontColor(p.SubInk);
                column.Item().PaddingTop(20).AlignCenter().Text("世界年（ユニバーサルイヤー）　" + yearFirst.UniversalYear.Label).FontSize(15).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(4).AlignCenter().Text(NumberCatalog.Theme(yearFirst.UniversalYear.Value)).FontSize(11).FontColor(p.SubInk);
                column.Item().PaddingTop(26).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(14)
                    .Text("この暦は、ご本人の生年月日や氏名によらない「世の中全体の流れ」の目安です。西暦年の各桁を合計して還元した世界年（UY）に月・日を順に加えて還元し、世界月（UM）・世界日（UD）を算出しています。ご本人の開運日カレンダー（パーソナルデー基準）とは別の指標のため、この暦には◎○△等の吉凶マークを付けていません。")
                    .FontSize(10).LineHeight(1.65f);
                // Reads the clock again, separately from the file-name timestamp, so the two can
                // differ if an export crosses midnight.
                column.Item().PaddingTop(16).AlignCenter().Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, int year, int month, CalculationProfile calcProfile)
    {
        var p = ctx.Palette;
        // Only the UniversalMonth of day 1 is used here, for the page heading. Each row below
        // makes its own call.
        var firstOfMonth = UniversalNumberCalculator.For(new DateOnly(year, month, 1), calcProfile);
        // Handles leap years, so February 2028 gets 29 rows and February 2027 gets 28.
        var lastDay = DateTime.DaysInMonth(year, month);
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{year}年{month}月", $"世界月（UM）　{firstOfMonth.UniversalMonth.Label}　{NumberCatalog.Theme(firstOfMonth.UniversalMonth.Value)}");
                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Widths are in points: day, weekday and the UD label are fixed, and the
                        // theme column takes whatever width is left.
                        columns.ConstantColumn(34);
                        columns.ConstantColumn(34);
                        columns.ConstantColumn(64);
                        columns.RelativeColumn();
                    });
                    // QuestPDF repeats a table header on every page the table spans, so an
                    // overflowing month keeps its column labels.
                    table.Header(header =>
                    {
                        foreach (var label in new[] { "日", "曜", "世界日(UD)", "テーマ" })
                        {
                            header.Cell().Background(p.Navy).Padding(3.5f).Text(label).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                        }
                    });
                    for (var day = 1; day <= lastDay; day++)
                    {
                        var date = new DateOnly(year, month, day);
                        var universalDay = UniversalNumberCalculator.For(date, calcProfile).UniversalDay;
                        // Stripes the rows: even days get the Washi colour and odd days white, so
                        // day 2 is shaded and day 3 is not.
                        var bg = day % 2 == 0 ? p.Washi : "#FFFFFF";
                        // A local function gives all four cells of a row the same background,
                        // border and padding. The table fills columns left to right, so the four
                        // calls below must stay in header order.
                        IContainer Cell() => table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.8f);
                        Cell().Text(day.ToString()).FontSize(8.8f);
                        Cell().Text(Weekdays[(int)date.DayOfWeek]).FontSize(8.8f);
                        Cell().Text(universalDay.Label).FontSize(9.2f).SemiBold().FontColor(p.Navy);
                        Cell().Text(NumberCatalog.Theme(universalDay.Value)).FontSize(8.2f).FontColor(p.SubInk);
                    }
                });
                column.Item().PaddingTop(8).Text("世界日（UD）は個人非依存の目安です。ご本人の開運日（パーソナルデー基準の◎○△☆）とは別の指標としてご覧ください。").FontSize(8.2f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって");
                column.Item().PaddingTop(12).Text("世界数（世界年・世界月・世界日）は、数秘術の枠内で「世の中全体に共通する流れ」を数値化した参考値です。ご本人の運気（コアナンバー・パーソナルイヤー等）と重ねてご覧いただくための資料であり、結果を保証するものではありません。").FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first and the fixed no-reproduction line follows
                // it. The profile is the request's own or the default branding profile.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
