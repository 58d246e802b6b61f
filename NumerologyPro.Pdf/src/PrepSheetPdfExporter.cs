/*
 * The session prep sheet for one day: each appointment in time order with its theme and notes,
 * the warning when the name did not match one customer, and the customer's facts gathered by
 * PrepSheetContentBuilder (birth date, core numbers, the day's cycle, coming changes, last
 * reading and last note) as one table. A day without appointments gives a one-page sheet that
 * says so.
 */
using NumerologyPro.Application.Operations;
using QuestPDF.Fluent;

namespace NumerologyPro.Pdf;

/// <summary>当日の鑑定準備シートPDFを作成する。</summary>
public sealed class PrepSheetPdfExporter : IPrepSheetPdfExporter
{
    public PrepSheetPdfResult Export(PrepSheetPdfRequest request)
    {
        var ctx = PremiumPdfJob.Begin(request.OutputDirectory, request.Profile, request.IsTrial, request.DesignThemeId);
        var p = ctx.Palette;
        var day = request.TargetDate.ToString("yyyy年M月d日(ddd)", PremiumPdfJob.JaJp);
        var entries = request.Entries.OrderBy(e => e.ScheduledAt).ToList();

        var document = Document.Create(container => PremiumPdfJob.FlowPage(container, ctx, "鑑定準備シート", $"{day}　予約 {entries.Count} 件", column =>
        {
            if (entries.Count == 0)
            {
                PremiumPdfJob.Note(column, ctx, "この日の予約はありません。");
            }
            foreach (var e in entries)
            {
                PremiumPdfJob.Caption(column, ctx, $"{e.ScheduledAt.ToLocalTime():HH:mm}　{e.CustomerName} 様" + (string.IsNullOrWhiteSpace(e.Theme) ? "" : $"　（{e.Theme}）"));
                if (!string.IsNullOrWhiteSpace(e.AppointmentNotes))
                {
                    column.Item().PaddingTop(4).Text("予約メモ：" + e.AppointmentNotes).FontSize(9.6f);
                }
                if (!e.IsMatched)
                {
                    column.Item().PaddingTop(4).Text("※ " + e.MatchNote).FontSize(9.6f).SemiBold().FontColor(p.Enji);
                }
                if (e.Facts.Count > 0)
                {
                    PremiumPdfJob.Table(column, ctx, ["区分", "項目", "内容", "補足"], [70, 90, 0, 0],
                        e.Facts.Select(f => new string?[] { f.Group, f.Label, f.Value, f.Note }));
                }
            }
            column.Item().PaddingTop(16).Text("※ 数はピタゴラス式標準（STANDARD_JP）で、この日を基準に計算しています。鑑定前の確認用の資料で、お客様にお渡しするものではありません。").FontSize(8.4f).FontColor(p.SubInk);
        }));

        var (path, bytes, pages) = PremiumPdfJob.Write(document, request.OutputDirectory, "鑑定準備シート", $"{request.TargetDate:yyyyMMdd}");
        return new PrepSheetPdfResult(path, bytes, pages, DateTimeOffset.Now, $"{day}の鑑定準備シート（予約{entries.Count}件）を作成しました。");
    }
}
