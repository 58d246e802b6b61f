/*
 * Builds a three-page date-selection PDF: it checks the request, registers bundled fonts, asks
 * EventDateFinder for rated candidate dates over a clamped period, then renders a cover, a
 * candidate table and a closing page with QuestPDF. One PdfReportContext, built once in Export,
 * carries the profile, trial flags, font name and palette to every page builder and to the shared
 * PdfReportComponents helpers. The PDF is written to disk before the result is built, because page
 * count and size are read back from the saved file.
 */
using System.Globalization;
using FortuneKit.Pdf;
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NumerologyPro.Pdf;

/// <summary>数秘術の目的別択日レポートのPDF。</summary>
/// <remarks>
/// レイヤー: Pdf — 候補日計算はCore（NumerologyCalculationEngine）に任せ、結果をQuestPDFで描画する。<br/>
/// カバー（用途・対象期間・候補日数）/ 候補日一覧（日付/曜日/採用デー/◎○△/おすすめ理由）/ ご利用にあたって（参考情報の位置づけ・免責）の構成。
/// </remarks>
public sealed class TakujitsuReportPdfExporter : ITakujitsuReportPdfExporter
{
    /// <summary>
    /// The same name is passed to font registration and to the report context, so pages render with
    /// the family registered under it.
    /// </summary>
    private const string FontName = "NumerologyMincho";
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Looked up in resources/fonts under the application base directory at export time.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    };
    private readonly INumerologyCalculationEngine _engine;

    /// <summary>候補日計算エンジン（Core）を受け取る。候補日算出はCoreのEventDateFinderに委譲する。</summary>
    public TakujitsuReportPdfExporter(INumerologyCalculationEngine engine) => _engine = engine;

    /// <inheritdoc />
    public TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request)
    {
        // Both checks run before any folder is created or fonts are registered, so a rejected
        // request leaves the file system untouched.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // Creates the folder, including missing parents, and does nothing if it already exists, so
        // GeneratePdf always has a target directory.
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // A missing profile falls back to NumerologyBranding.DefaultProfile; the two trial strings
        // travel in the context for the shared components to use.
        var ctx = new PdfReportContext(
            request.Profile ?? NumerologyBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialFooterText: "体験版　SAMPLE",
            TrialLabel: "【体験版・SAMPLE】 ");

        // Keeps the period between 7 and 366 days; for example, a request for 3 days becomes 7 and
        // one for 400 becomes 366.
        var days = Math.Clamp(request.Days, 7, 366);
        var suggestions = EventDateFinder.Suggest(_engine, request.PersonChart, request.EventType, request.FromDate, days, 15);
        // The end date is inclusive: with days = 7 it is FromDate plus 6, so the cover shows day 1
        // through day 7.
        var toDate = request.FromDate.AddDays(days - 1);
        // Only ◎ and ○ count as recommended; △ and any other mark are left out of this figure,
        // which appears on the cover and in the result message.
        var recommendedCount = suggestions.Count(s => s.Mark is "◎" or "○");

        // Pages are added in call order, so the cover, the list and the closing page appear in
        // that sequence.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, days, toDate, suggestions.Count, recommendedCount);
            AddCandidateListPage(container, ctx, suggestions);
            AddClosingPage(container, ctx, request);
        });

        // The name combines customer, local timestamp and event type, and is passed through
        // MakeSafeFileName before joining with the folder.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_択日レポート_{request.EventType}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);

        // Page count and byte size are taken from the saved file, so they must come after
        // GeneratePdf.
        var pages = PdfPageCounter.Count(path);
        var bytes = new FileInfo(path).Length;
        return new TakujitsuReportPdfResult(path, bytes, pages, recommendedCount, DateTimeOffset.Now,
            $"目的別択日レポート（{request.EventType}）を作成しました。候補日 {suggestions.Count} 件（うち◎○ {recommendedCount} 件）。");
    }

    /// <summary>
    /// Receives the clamped day count and the computed end date from Export so the cover matches
    /// the period actually searched.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, TakujitsuReportPdfRequest request, int days, DateOnly toDate, int candidateCount, int recommendedCount)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "目的別　吉日レポート", $"{request.EventType}にむけた日取りの参考資料");

                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // A fixed 120-point label column, with the value column taking the
                        // remaining width.
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "用途", request.EventType);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", $"{request.FromDate:yyyy年M月d日} 〜 {toDate:yyyy年M月d日}（{days}日間）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "候補日", $"上位{candidateCount}件（うち◎○ {recommendedCount}件）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                // candidateCount is suggestions.Count, so the explanatory text and the table row
                // state the same number.
                column.Item().PaddingTop(20).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(12)
                    .Text($"「{request.EventType}」に向くパーソナルデー（1〜9・マスターナンバー）を軸に、世界数（世界日）の後押しも加味してスコアを算出し、" +
                        $"対象期間の中から上位{candidateCount}件を掲載しています。向く数・不向きな数の組み合わせは用途ごとに異なります" +
                        "（数秘術イベント日取り鑑定＝「開運日（日運カレンダー）」画面の「吉日を探す」と同じ判定基準です）。")
                        .FontSize(9.8f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Renders the breakdown line, then either a notice for an empty result or one table row per
    /// suggestion in list order.
    /// </summary>
    private static void AddCandidateListPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<EventDateSuggestion> suggestions)
    {
        var p = ctx.Palette;
        var jaJp = CultureInfo.GetCultureInfo("ja-JP");
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "候補日一覧", "日付・パーソナルデー・評価と、そのおすすめ理由");
                // Each count matches the exact mark string, so a mark other than ◎, ○ or △ appears
                // in none of the three figures.
                column.Item().PaddingTop(8).Text(
                    $"内訳　◎ {suggestions.Count(s => s.Mark == "◎")}日／○ {suggestions.Count(s => s.Mark == "○")}日／△ {suggestions.Count(s => s.Mark == "△")}日")
                    .FontSize(9.5f).FontColor(p.SubInk);

                // The return exits only the Column lambda, so the table and footnote are skipped
                // while the footer below is still added.
                if (suggestions.Count == 0)
                {
                    column.Item().PaddingTop(14).Border(1).BorderColor(p.Line).Background(p.Washi).Padding(12)
                        .Text("この期間には候補日が見つかりませんでした。開始日や期間を変えてお試しください。")
                        .FontSize(10).LineHeight(1.6f);
                    return;
                }

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Fixed widths for date, weekday, day and rating, with the reason column
                        // taking the remaining width.
                        columns.ConstantColumn(92);
                        columns.ConstantColumn(40);
                        columns.ConstantColumn(56);
                        columns.ConstantColumn(30);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        var headers = new[] { "日付", "曜日", "デー", "評価", "おすすめ理由" };
                        foreach (var h in headers)
                        {
                            header.Cell().Background(p.Navy).Padding(4).Text(h)
                                .SemiBold().FontSize(8.8f).FontColor(Colors.White);
                        }
                    });

                    for (var i = 0; i < suggestions.Count; i++)
                    {
                        var s = suggestions[i];
                        // Odd indexes get the washi tint and even ones white; for example, rows 0,
                        // 1 and 2 come out white, tinted, white.
                        var band = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        // Any mark that is not ◎ or ○, including △, gets the third colour.
                        var markColor = s.Mark switch
                        {
                            "◎" => "#1F9D57",
                            "○" => "#2F77C7",
                            _ => "#D8943B"
                        };
                        // Each call adds the next cell to the table with this row's background and
                        // bottom border, so the five calls below fill the five columns in order.
                        var rowCell = (TableDescriptor desc) =>
                        {
                            return desc.Cell()
                                .Background(band)
                                .BorderBottom(0.6f)
                                .BorderColor(p.Line)
                                .Padding(3.5f);
                        };

                        // The ja-JP culture makes the ddd part a Japanese weekday abbreviation,
                        // independent of the machine's culture.
                        rowCell(table).Text(s.Date.ToString("yyyy/M/d(ddd)", jaJp)).FontSize(8.6f);
                        rowCell(table).Text(s.WeekdayLabel).FontSize(8.8f);
                        rowCell(table).Text(s.PersonalDayLabel).SemiBold().FontSize(8.8f).FontColor(p.Navy);
                        rowCell(table).Text(s.Mark).Bold().FontSize(10).FontColor(markColor);
                        rowCell(table).Text(s.Reason).FontSize(8.3f);
                    }
                });

                column.Item().PaddingTop(8).Text("※ ◎○△は本人のパーソナルデー（9日周期）と世界数（世界日）の巡りにもとづく数秘術イベント日取り鑑定の評価です。")
                    .FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The event type goes into the opening paragraph, and the profile's disclaimer is followed by
    /// a fixed notice against copying.
    /// </summary>
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, TakujitsuReportPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text($"本レポートは、{request.EventType}にあたっての日取りをお考えいただく際の参考情報です。数秘術の枠内（暦注・六曜・方位は含みません）での目安であり、結果を保証するものではありません。実際の日取りは、ご自身のご都合や関係者との調整を優先してお決めください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").SemiBold().FontSize(11).FontColor(p.Enji);
                // The profile disclaimer and the fixed line are joined with a newline, so the
                // notice always starts on its own line.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
