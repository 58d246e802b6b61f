/*
 * The follow-up centre's letters: a summary page of everyone whose personal year, pinnacle or
 * challenge changes, or whose birthday comes, within the chosen months (with the customers left
 * out for want of a birth date), then one letter page per customer: the filled greeting, today's
 * cycle, the coming changes, the closing and the disclaimer. The events come from
 * NumerologyFollowUpDetector.
 */
using NumerologyPro.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;

namespace NumerologyPro.Pdf;

/// <summary>フォローセンターのお便りPDFを作成する。</summary>
public sealed class FollowUpCenterPdfExporter : IFollowUpCenterPdfExporter
{
    /// <summary>
    /// There is no customer check here; only Begin can reject the request, and it does so when the
    /// output directory is blank.
    /// </summary>
    public FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request)
    {
        var ctx = PremiumPdfJob.Begin(request.OutputDirectory, request.Profile, request.IsTrial, request.DesignThemeId);
        var p = ctx.Palette;
        // One span string feeds both the summary subtitle and the 対象期間 row, so the two always
        // match.
        var span = $"{request.Today:yyyy年M月d日}〜{request.ToDate:yyyy年M月d日}";
        // Totals the events across all letters for the summary row and the result message; for
        // example, three letters with 2, 1 and 4 events give 7.
        var eventCount = request.Letters.Sum(l => l.Events.Count);

        var document = Document.Create(container =>
        {
            // The summary page is always added first, even when there are no letters.
            PremiumPdfJob.FlowPage(container, ctx, "フォローセンター　お便り一覧", $"{span}（{request.Months}か月）", column =>
            {
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(150);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", span);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "登録顧客", $"{request.CustomerCount} 名");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お便りの対象", $"{request.Letters.Count} 名（変わり目 {eventCount} 件）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "生年月日未登録で対象外",
                        request.SkippedCustomerNames.Count == 0 ? "なし" : $"{request.SkippedCustomerNames.Count} 名（{string.Join("・", request.SkippedCustomerNames)}）");
                });
                // The return leaves only this page's body, skipping the caption and the table; the
                // loop below then adds no pages, so the PDF is just the summary with this note.
                if (request.Letters.Count == 0)
                {
                    PremiumPdfJob.Note(column, ctx, "この期間に、パーソナルイヤー・ピナクル・チャレンジの切り替わりや誕生日を迎える方はいません。");
                    return;
                }
                PremiumPdfJob.Caption(column, ctx, "期間中の変わり目");
                // Events from every letter are merged and sorted by date; OrderBy is stable, so
                // events on the same day keep their letter order. Date, name and category have
                // fixed widths, and the content column takes the rest.
                PremiumPdfJob.Table(column, ctx, ["日付", "お名前", "区分", "内容"], [86, 110, 80, 0],
                    request.Letters.SelectMany(l => l.Events).OrderBy(e => e.Date)
                        .Select(e => new string?[] { e.Date.ToString("yyyy/M/d(ddd)", PremiumPdfJob.JaJp), e.CustomerName + " 様", e.Kind, e.Title }));
            });

            // Each letter gets its own FlowPage call, so each letter starts on a new page after
            // the summary.
            foreach (var letter in request.Letters)
            {
                PremiumPdfJob.FlowPage(container, ctx, $"{letter.DisplayName} 様へのお便り", "これからの数秘の変わり目のご案内", column =>
                {
                    column.Item().PaddingTop(14).Text(letter.Greeting).FontSize(10.5f).LineHeight(1.7f);
                    PremiumPdfJob.Note(column, ctx, "今の周期：" + letter.CockpitSummary);
                    PremiumPdfJob.Caption(column, ctx, "これからの変わり目");
                    // Within a letter, events appear in the order the letter supplies them; they
                    // are not re-sorted here.
                    foreach (var e in letter.Events)
                    {
                        column.Item().PaddingTop(6).Text($"・{e.Date.ToString("M月d日(ddd)", PremiumPdfJob.JaJp)}　{e.Title}").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(2).Text("　" + e.Detail).FontSize(9.6f).LineHeight(1.6f);
                    }
                    column.Item().PaddingTop(16).Text(letter.Closing).FontSize(10.5f).LineHeight(1.7f);
                    // The request's disclaimer replaces the profile's text only when it is not
                    // blank.
                    PremiumPdfJob.Disclaimer(column, ctx, request.Disclaimer);
                });
            }
        });

        // The file name is built from the fixed stem plus the start date and the month count.
        var (path, bytes, pages) = PremiumPdfJob.Write(document, request.OutputDirectory, "フォローセンター", $"{request.Today:yyyyMMdd}から{request.Months}か月");
        return new FollowUpCenterPdfResult(path, bytes, pages, DateTimeOffset.Now,
            $"{request.Letters.Count}名ぶんのお便り（変わり目{eventCount}件）を作成しました。");
    }
}
