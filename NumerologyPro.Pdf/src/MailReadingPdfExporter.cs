/*
 * The mail reading as a PDF to attach to the mail: the customer and theme with the draft's length
 * against its target, then the filled greeting, the draft (its "■ 見出し" lines set as captions),
 * the closing and the mail's own disclaimer, one flowing page set.
 */
using FortuneKit.Pdf;
using NumerologyPro.Application.Operations;
using QuestPDF.Fluent;

namespace NumerologyPro.Pdf;

/// <summary>メール鑑定書PDFを作成する。</summary>
public sealed class MailReadingPdfExporter : IMailReadingPdfExporter
{
    public MailReadingPdfResult Export(MailReadingPdfRequest request)
    {
        // The customer name is checked before Begin, so a blank name throws before the output
        // folder is created.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }
        var ctx = PremiumPdfJob.Begin(request.OutputDirectory, request.Profile, request.IsTrial, request.DesignThemeId);
        // The draft is counted once, null treated as empty, and the same figure appears in the
        // summary table and the result message.
        var chars = MailDraftBuilder.Count(request.DraftText ?? "");

        var document = Document.Create(container => PremiumPdfJob.FlowPage(container, ctx, "メール鑑定書",
            $"{request.CustomerName}　様　{request.CategoryLabel}", column =>
            {
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(130);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "ご相談のテーマ", request.CategoryLabel);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本文の文字数", $"{chars}字（目安 {request.TargetChars}字）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });
                column.Item().PaddingTop(16).Text(request.Greeting).FontSize(10.5f).LineHeight(1.7f);
                // CRLF is turned into LF first, so blank lines split the draft into blocks; empty
                // blocks are dropped and each block is trimmed. For example, "■ 運勢\n本文\n\n結び"
                // gives two blocks.
                foreach (var block in (request.DraftText ?? "").Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // The split yields at most two parts, the first line and everything after it,
                    // so a block's later lines stay together.
                    var lines = block.Split('\n', 2);
                    // For a heading block, every leading ■ and ASCII space is trimmed to form the
                    // caption, and any remaining lines print as body text; a heading with no body
                    // adds only the caption.
                    if (lines[0].StartsWith('■'))
                    {
                        PremiumPdfJob.Caption(column, ctx, lines[0].TrimStart('■', ' '));
                        if (lines.Length > 1) column.Item().PaddingTop(6).Text(lines[1]).FontSize(10.2f).LineHeight(1.75f);
                    }
                    else
                    {
                        // A block without the heading mark is printed whole, keeping its internal
                        // line breaks.
                        column.Item().PaddingTop(8).Text(block).FontSize(10.2f).LineHeight(1.75f);
                    }
                }
                column.Item().PaddingTop(18).Text(request.Closing).FontSize(10.5f).LineHeight(1.7f);
                // The mail's own disclaimer is used when it is not blank; otherwise the profile's
                // disclaimer is shown.
                PremiumPdfJob.Disclaimer(column, ctx, request.Disclaimer);
            }));

        // The category label is part of the file title, so drafts for different themes on the same
        // customer get different names.
        var (path, bytes, pages) = PremiumPdfJob.Write(document, request.OutputDirectory, request.CustomerName, $"メール鑑定書_{request.CategoryLabel}");
        return new MailReadingPdfResult(path, bytes, pages, DateTimeOffset.Now, $"メール鑑定書（{request.CategoryLabel}・{chars}字）を作成しました。");
    }
}
