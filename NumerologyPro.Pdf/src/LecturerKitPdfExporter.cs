/*
 * The lecturer kit: teaching material for a numerology class built on one sample birth date.
 * Pages: the overview (level, sample, contents), the calculation steps (masked where they would
 * show the sample's name), the exercises with answer lines, the answer key with explanations,
 * and the FAQ with the disclaimer. The content comes from LecturerKitContentBuilder and the FAQ
 * catalogue; nothing here names the sample person.
 */
using FortuneKit.Domain;
using FortuneKit.Pdf;
using NumerologyPro.Application.Operations;
using QuestPDF.Fluent;

namespace NumerologyPro.Pdf;

/// <summary>数秘術講座の講師キットPDFを作成する。</summary>
public sealed class LecturerKitPdfExporter : ILecturerKitPdfExporter
{
    public LecturerKitPdfResult Export(LecturerKitPdfRequest request)
    {
        // The title is required because it is both the first page's heading and the file name
        // stem.
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            throw new ArgumentException("Title is required.", nameof(request));
        }
        var ctx = PremiumPdfJob.Begin(request.OutputDirectory, request.Profile, request.IsTrial, request.DesignThemeId);
        var p = ctx.Palette;
        // Any level other than Intermediate, including unnamed enum values, prints as 初級編.
        var level = request.Level == LecturerKitLevel.Intermediate ? "中級編" : "初級編";
        // Any other gender value gives an empty suffix, so the sample row then shows only the
        // birth date.
        var gender = request.SampleGender switch { Gender.Male => "・男性", Gender.Female => "・女性", _ => "" };

        var document = Document.Create(container =>
        {
            // The subtitle pairs the level with the brand of the context's profile, which Begin
            // falls back to the default profile when none is given.
            PremiumPdfJob.FlowPage(container, ctx, request.Title, $"{level}　{ctx.Profile.Brand}", column =>
            {
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(130);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "レベル", level);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "例題", $"{request.SampleBirthDate:yyyy年M月d日}生まれ{gender}");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "収録内容",
                        $"計算手順 {request.Steps.Count}・練習問題 {request.Quiz.Count}・よくある質問 {request.Faqs.Count}");
                    // The creation date is read from the local clock at export time, not taken
                    // from the request.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });
                PremiumPdfJob.Note(column, ctx, "講座でそのまま配布できるよう、例題の方のお名前は載せていません。名前から出す数の手順は、つづりと文字ごとの数値を伏せ、考え方と結果だけを示しています。");
                PremiumPdfJob.Caption(column, ctx, "計算の手順");
                // Steps are drawn in the order given, and the printed number is the step's own
                // Index, not its position in the list.
                foreach (var s in request.Steps)
                {
                    column.Item().PaddingTop(12).Text($"手順{s.Index}　{s.Title}").FontSize(11.5f).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(3).Text(s.Rule).FontSize(9.4f).LineHeight(1.6f);
                    // Masked derivations arrive already masked in the request; here they only get
                    // the subdued SubInk colour, while normal derivations use Ink.
                    column.Item().PaddingTop(4).Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(8)
                        .Text(s.Derivation).FontSize(9).LineHeight(1.5f).FontColor(s.IsMasked ? p.SubInk : p.Ink);
                    column.Item().PaddingTop(3).Text("→ " + s.Result).FontSize(9.8f).SemiBold();
                }
            });

            // The exercises get their own page set showing only the questions and blank answer
            // lines, so the answers, on the next page set, stay out of view.
            PremiumPdfJob.FlowPage(container, ctx, "練習問題", $"{request.SampleBirthDate:yyyy年M月d日}生まれの方で解いてみましょう", column =>
            {
                foreach (var q in request.Quiz)
                {
                    column.Item().PaddingTop(14).Text($"問{q.Index}　{q.Question}").FontSize(10.5f);
                    column.Item().PaddingTop(6).Text("答え：＿＿＿＿＿＿＿＿＿＿＿＿").FontSize(10.5f).FontColor(p.SubInk);
                }
            });

            // The answer key takes its rows in Quiz order, so its numbers match the exercise page;
            // the question and answer columns are fixed at 30 and 110, and the explanation column
            // takes the rest.
            PremiumPdfJob.FlowPage(container, ctx, "解答と解説", level, column =>
                PremiumPdfJob.Table(column, ctx, ["問", "答え", "解説"], [30, 110, 0],
                    request.Quiz.Select(q => new string?[] { q.Index.ToString(), q.Answer, q.Explanation })));

            PremiumPdfJob.FlowPage(container, ctx, "よくある質問", "受講生から出やすい質問と答え方", column =>
            {
                foreach (var f in request.Faqs)
                {
                    column.Item().PaddingTop(12).Text("Q. " + f.Question).FontSize(10.5f).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(3).Text("A. " + f.Answer).FontSize(9.8f).LineHeight(1.6f);
                }
                // The disclaimer appears once, at the end of the FAQ pages; no override is passed,
                // so it shows the profile's text.
                PremiumPdfJob.Disclaimer(column, ctx);
            });
        });

        // The title is the file stem and the level is the file title, so beginner and intermediate
        // kits with the same title get distinct names.
        var (path, bytes, pages) = PremiumPdfJob.Write(document, request.OutputDirectory, request.Title, level);
        return new LecturerKitPdfResult(path, bytes, pages, DateTimeOffset.Now, $"講師キット（{level}）を作成しました。");
    }
}
