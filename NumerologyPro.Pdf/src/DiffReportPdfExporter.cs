/*
 * The change (diff) report: what changed in the customer's numbers since the previous reading and
 * what changes in the months ahead, for a follow-up session. One flowing page set: the summary
 * (dates, today's cycle, counts), the changes since the previous reading (or a note that this is
 * the first), the coming changes, and the disclaimer. The events come already computed from
 * NumerologyChangeTimelineBuilder.
 */
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Services;
using FortuneKit.Pdf;
using QuestPDF.Fluent;

namespace NumerologyPro.Pdf;

/// <summary>前回鑑定からの差分レポートPDFを作成する。</summary>
public sealed class DiffReportPdfExporter : IDiffReportPdfExporter
{
    /// <summary>
    /// The four column headings shared by both event tables in this report; Row must return its
    /// cells in this same order (date, category, title, detail).
    /// </summary>
    private static readonly string[] EventHeaders = ["日付", "区分", "内容", "補足"];
    /// <summary>
    /// Paired with EventHeaders by PremiumPdfJob.Table: date and category get fixed widths of 80
    /// and 84, and each 0 becomes a relative column, so title and detail split the remaining width
    /// equally.
    /// </summary>
    private static readonly float[] EventWidths = [80, 84, 0, 0];

    public DiffReportPdfResult Export(DiffReportPdfRequest request)
    {
        // The name is checked before Begin, so a blank name throws without creating the output
        // folder or registering fonts.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }
        var ctx = PremiumPdfJob.Begin(request.OutputDirectory, request.Profile, request.IsTrial, request.DesignThemeId);
        // With no previous reading, EventsSincePrevious is ignored and replaced by an empty list,
        // so nothing from it reaches the counts or the table below.
        IReadOnlyList<NumerologyChangeEvent> since = request.HasPrevious ? request.EventsSincePrevious : [];

        var document = Document.Create(container => PremiumPdfJob.FlowPage(container, ctx, "前回からの変化レポート",
            $"{request.CustomerName}　様　{request.CurrentReference:yyyy年M月d日}時点", column =>
            {
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(150);
                        c.RelativeColumn();
                    });
                    // PreviousReference is formatted only when HasPrevious is set; otherwise the
                    // row says this reading is the starting point.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "前回の鑑定日", request.HasPrevious ? $"{request.PreviousReference:yyyy年M月d日}" : "—（今回が起点）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今回の基準日", $"{request.CurrentReference:yyyy年M月d日}");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今の周期", request.CockpitSnapshot);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "前回からの変わり目", request.HasPrevious ? $"{since.Count} 件" : "—");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "これからの変わり目", $"{request.Timeline.Count} 件");
                });

                PremiumPdfJob.Caption(column, ctx, "前回の鑑定から今日までの変化");
                // Three cases: no previous date gives the starting-point note, a previous date
                // with zero events gives the no-change note, and only a non-empty list gets a
                // table, so an empty table is never drawn.
                if (!request.HasPrevious)
                {
                    PremiumPdfJob.Note(column, ctx, "前回の鑑定日の指定がないため、今回を起点として、これからの変わり目を掲載しています。次回はこの日付からの変化をお届けできます。");
                }
                else if (since.Count == 0)
                {
                    PremiumPdfJob.Note(column, ctx, "前回の鑑定から今日までに、数の切り替わりはありませんでした。前回の所見がそのまま続いています。");
                }
                else
                {
                    PremiumPdfJob.Table(column, ctx, EventHeaders, EventWidths, since.Select(Row));
                }

                PremiumPdfJob.Caption(column, ctx, "これからの変わり目");
                // A note stands in for an empty timeline here too, so this section always shows
                // either a note or at least one row.
                if (request.Timeline.Count == 0)
                {
                    PremiumPdfJob.Note(column, ctx, "この先の期間に、数の切り替わりはありません。");
                }
                else
                {
                    PremiumPdfJob.Table(column, ctx, EventHeaders, EventWidths, request.Timeline.Select(Row));
                }
                PremiumPdfJob.Disclaimer(column, ctx);
            }));

        // The customer name is the file stem and the report name is the title; Write adds the
        // timestamp and makes the name safe for the file system.
        var (path, bytes, pages) = PremiumPdfJob.Write(document, request.OutputDirectory, request.CustomerName, "差分レポート");
        return new DiffReportPdfResult(path, bytes, pages, DateTimeOffset.Now,
            request.HasPrevious ? $"前回（{request.PreviousReference:yyyy/M/d}）からの差分レポートを作成しました。" : "差分レポート（今回起点）を作成しました。");
    }

    /// <summary>
    /// Formats with ja-JP so "(ddd)" prints a Japanese weekday; the cells follow EventHeaders, and
    /// a null Detail leaves its cell empty.
    /// </summary>
    private static string?[] Row(NumerologyChangeEvent e) =>
        [e.Date.ToString("yyyy/M/d(ddd)", PremiumPdfJob.JaJp), e.Category, e.Title, e.Detail];
}
