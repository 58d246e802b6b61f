/*
 * Produces a multi-page relationship report PDF for a group of three to six members and reports
 * where it was written. Export validates the request, registers the bundled fonts and builds a
 * shared report context. It then scores every unordered pair once with the one-to-one analyzer and
 * takes a group summary. Those results feed four QuestPDF pages in a fixed order: cover, matrix,
 * pair details and closing. The matrix and detail pages read the same MemberPair list, so their
 * grades always agree. The PDF is written to a timestamped file, and its path, size, page count
 * and pair count are returned.
 */
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using System.Diagnostics.CodeAnalysis;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NumerologyPro.Pdf;

/// <summary>
/// 家族・親しい人との相性マトリクス鑑定書を生成する。
///
/// 表紙＋一覧＋総括 ／ マトリクス表 ／ ペアごとの詳細（最大15組）／ 結び＋免責。
/// **行と列は同じN名の人**。総合点は **既存の1対1相性（`CompatibilityAnalyzer.Analyze`）を
/// 各ペアで呼んだ値であり、別計算は持たない**。
///
/// フォントは **NumerologyMincho（Shippori）のみ**。
/// </summary>
public sealed class FamilyMatrixPdfExporter : IFamilyMatrixPdfExporter
{
    /// <summary>
    /// The same name is registered with the font files and handed to the report context, so the two
    /// must stay identical for text to use the bundled typeface.
    /// </summary>
    private const string FontName = "NumerologyMincho";
    /// <summary>
    /// Looked up in resources/fonts under the application base directory when Export registers
    /// fonts.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];
    private const bool IsPremiumBuild = true;
    /// <summary>
    /// Caps the number of pair detail blocks. Six members give 6×5/2 = 15 pairs, which equals this
    /// cap.
    /// </summary>
    private const int MaxPairDetails = 15;

    /// <inheritdoc />
    public FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request)
    {
        // All checks run before any directory or font work, so a rejected request leaves nothing
        // on disk. Whitespace-only names count as missing.
        if (string.IsNullOrWhiteSpace(request.FamilyName))
            throw new ArgumentException("Family name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        var memberCount = request.Members.Count;
        // Accepts only 3 to 6 members. For example, 2 or 7 throws, and the message includes the
        // count that was given.
        if (memberCount is < 3 or > 6)
            throw new ArgumentOutOfRangeException(
                nameof(request),
                $"家族相性マトリクスは3〜6名に対応しています（{request.Members.Count}名が指定されました）。");

        // Ensures the target folder exists before GeneratePdf writes into it. Nothing fails if the
        // folder is already there.
        Directory.CreateDirectory(request.OutputDirectory);
        // Must run before the document is created and rendered, because every page sets text in
        // FontName.
        PdfFonts.EnsureRegistered(FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // A missing profile falls back to the default branding. The trial flag and the last two
        // strings carry the sample marking that trial copies receive.
        var ctx = new PdfReportContext(
            request.Profile ?? NumerologyBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            NumerologyPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");

        var members = request.Members;
        // Pairs are scored once here and then shared by the matrix and detail pages.
        var pairs = BuildPairs(members);
        // Only the Summary text of the group analysis is used, for the cover page.
        var groupSummary = GroupCompatibilityAnalyzer.Analyze(
            members.Select(m => (m.DisplayName, m.Chart)).ToList()).Summary;

        // The four Add calls define the page order in the output.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request.FamilyName, members, groupSummary);
            AddMatrixPage(container, ctx, members, pairs);
            AddPairDetailPages(container, ctx, pairs);
            AddClosingPage(container, ctx, request.FamilyName);
        });

        // The local timestamp, down to seconds, keeps repeated exports for the same family apart.
        // The whole name goes through MakeSafeFileName before it is joined to the directory.
        var safeName = PdfReportComponents.MakeSafeFileName($"{request.FamilyName}_{DateTime.Now:yyyyMMdd_HHmmss}_家族相性マトリクス.pdf");
        var path = Path.Combine(request.OutputDirectory, safeName);
        document.GeneratePdf(path);

        // The page count is read back from the written file because the detail section can flow
        // over several physical pages.
        int pages = PdfPageCounter.Count(path);
        var bytes = new FileInfo(path).Length;

        return new FamilyMatrixPdfResult(
            path,
            bytes,
            pages,
            pairs.Count,
            DateTimeOffset.Now,
            $"家族相性マトリクスPDF（{members.Count}名・{pairs.Count}組）を作成しました。");
    }

    /// <summary>
    /// IndexA and IndexB are positions in the members list, and BuildPairs always gives IndexA &lt;
    /// IndexB. Result is the analysis with A's chart as the first argument.
    /// </summary>
    private sealed record MemberPair(int IndexA, int IndexB, FamilyMatrixMember A, FamilyMatrixMember B, CompatibilityResult Result);

    /// <summary>
    /// Builds every unordered pair with i &lt; j, giving n(n−1)/2 entries in member order. For
    /// example, 4 members give 6 pairs: (0,1), (0,2), (0,3), (1,2), (1,3), (2,3).
    /// </summary>
    private static List<MemberPair> BuildPairs(IReadOnlyList<FamilyMatrixMember> members)
    {
        var list = new List<MemberPair>();
        for (int i = 0; i < members.Count; i++)
            for (int j = i + 1; j < members.Count; j++)
                list.Add(new MemberPair(i, j, members[i], members[j],
                    CompatibilityAnalyzer.Analyze(members[i].Chart, members[j].Chart)));
        return list;
    }

    /// <summary>
    /// Arms are tested top-down, so 70 and above gives ◎, 50–69 gives ○, and anything below 50
    /// gives ▲. For example, 69 gives ○ and 70 gives ◎.
    /// </summary>
    private static string GradeSymbol(int totalScore) => totalScore switch
    {
        >= 70 => "◎",
        >= 50 => "○",
        _ => "▲",
    };

    // ---------- PDF ページ ----------

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, string familyName,
        IReadOnlyList<FamilyMatrixMember> members, string groupSummary)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "家族相性マトリクス鑑定書", $"{familyName} 様\u3000ご家族・親しいご関係にある{members.Count}名の相性を一覧できる鑑定書");

                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // There is a fixed narrow column for the row number, a flexible column for
                        // the name, and a fixed column for the birth date.
                        c.ConstantColumn(30);
                        c.RelativeColumn();
                        c.ConstantColumn(120);
                    });

                    table.Header(header =>
                    {
                        foreach (var title in new[] { "No", "お名前", "生年月日" })
                        {
                            header.Cell().Background(p.Navy).Padding(6).Text(title).FontSize(9.5f).SemiBold().FontColor(Colors.White);
                        }
                    });

                    for (int i = 0; i < members.Count; i++)
                    {
                        var m = members[i];
                        // Rows alternate backgrounds, and odd indices (the 2nd, 4th and 6th rows)
                        // get the washi colour.
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.8f).BorderColor(p.Line)
                            .Padding(6).Text((i + 1).ToString()).FontSize(10);
                        table.Cell().Background(bg).BorderBottom(0.8f).BorderColor(p.Line)
                            .Padding(6).Text(m.DisplayName).FontSize(11).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.8f).BorderColor(p.Line)
                            .Padding(6).Text(m.Chart.Input.BirthDate.ToString("yyyy年M月d日")).FontSize(10);
                    }
                });

                column.Item().PaddingTop(16).Text("総括").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4)
                    .Background(p.Washi)
                    .Border(1).BorderColor(p.Line)
                    .Padding(10)
                    .Text(groupSummary).FontSize(10).LineHeight(1.6f);
                column.Item().PaddingTop(16).Background(p.Washi)
                    .Border(1).BorderColor(p.Line)
                    .Padding(12)
                    .Text("本書は、ご家族や親しいご関係にある皆さまの間柄を、数秘術の相性鑑定でまとめてご覧いただくための資料です。どなたかを評価したり比較したりするものではなく、お互いの持ち味を知り、日々の関わり方を見つめ直すヒントとしてご活用ください。")
                    .FontSize(9.8f).LineHeight(1.6f);

                // This reads the clock separately from the file-name timestamp in Export.
                column.Item().PaddingTop(12).Text($"作成日\u3000{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddMatrixPage(IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<FamilyMatrixMember> members, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "相性マトリクス", $"総合評価\u3000◎自然に寄り添える好相性・○工夫次第で安定する相性・▲違いを尊重する努力が要る相性（対角線は該当なしの―）");

                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The first fixed column holds row names, followed by one relative column
                        // per member, so the grid is N×N plus a label column.
                        cols.ConstantColumn(78);
                        foreach (var _ in members)
                            cols.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        // This is an empty corner cell above the row-name column, which keeps the
                        // header aligned with the grid.
                        header.Cell().Background(p.Navy).Padding(5).Text("").FontSize(8.6f).FontColor(Colors.White);
                        foreach (var member in members)
                        {
                            header.Cell().Background(p.Navy).Padding(4).AlignCenter()
                                .Text(member.DisplayName).FontSize(8f).SemiBold().FontColor(Colors.White);
                        }
                    });

                    // Rows use the same alternating backgrounds as the cover table.
                    for (int i = 0; i < members.Count; i++)
                    {
                        var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg)
                            .BorderBottom(0.8f).BorderColor(p.Line)
                            .Padding(5).Text(members[i].DisplayName).FontSize(9).SemiBold().FontColor(p.Navy);

                        // Both triangles of the grid are filled, so each pair's symbol appears
                        // twice, mirrored across the diagonal.
                        for (int j = 0; j < members.Count; j++)
                        {
                            if (i == j)
                            {
                                table.Cell().Background(bg)
                                    .BorderBottom(0.8f).BorderColor(p.Line)
                                    .Padding(5).AlignCenter()
                                    .Text("―").FontSize(11).FontColor(p.SubInk);
                            }
                            else
                            {
                                // Pairs are stored only as i < j, so the lookup accepts either
                                // orientation. BuildPairs covers every i ≠ j, so First always
                                // finds a match.
                                var pair = pairs.First(pr =>
                                    (pr.IndexA == i && pr.IndexB == j) || (pr.IndexA == j && pr.IndexB == i));
                                table.Cell().Background(bg)
                                    .BorderBottom(0.8f).BorderColor(p.Line)
                                    .Padding(5).AlignCenter()
                                    .Text(GradeSymbol(pair.Result.TotalScore))
                                    .FontSize(13).Bold().FontColor(p.Navy);
                            }
                        }
                    }
                });

                column.Item().PaddingTop(10)
                    .Text("※ 評価記号は既存の1対1相性鑑定（ライフパス・ディスティニー・ソウル・パーソナリティ・バースデーの比較による総合点）の区分をそのまま用いています。優劣ではなく、関わり方の目安としてご覧ください。")
                    .FontSize(8.6f).FontColor(p.SubInk);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddPairDetailPages(IDocumentContainer container, PdfReportContext ctx,
        IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        // Take keeps the BuildPairs order, so detail blocks follow member order starting with the
        // first member's pairings.
        var shown = pairs.Take(MaxPairDetails).ToList();

        // All detail blocks share one page definition, and the content flows onto as many physical
        // pages as it needs.
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ペア別\u3000相性の詳しい所見", $"{shown.Count}組・テーマ別評価／見えている傾向／ひとこと所見");

                foreach (var pair in shown)
                {
                    // ShowEntire moves a whole pair block to the next page instead of splitting it
                    // at a page break.
                    column.Item().PaddingTop(14).ShowEntire().Column(block =>
                    {
                        // The header shows the grade symbol beside the raw total, and the symbol
                        // matches the matrix cell for the same pair.
                        var overall = pair.Result.TotalScore;

                        block.Item().Background(p.Washi)
                            .Border(0.8f).BorderColor(p.Line)
                            .Padding(8)
                            .Row(row =>
                            {
                                row.RelativeItem().Text($"{pair.A.DisplayName}\u3000×\u3000{pair.B.DisplayName}")
                                    .FontSize(12).Bold().FontColor(p.Navy);
                                row.AutoItem().Text($"{GradeSymbol(overall)}\u3000{overall}点")
                                    .FontSize(12).Bold().FontColor(p.Enji);
                            });

                        block.Item().PaddingTop(6).Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(64);
                                c.ConstantColumn(40);
                                c.RelativeColumn();
                            });

                            // There is one row per theme: name, score, and comment.
                            foreach (var theme in pair.Result.Themes)
                            {
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line)
                                    .Padding(3).Text(theme.Theme).FontSize(8.6f).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line)
                                    .Padding(3).AlignCenter().Text(theme.Score.ToString()).FontSize(8.2f).FontColor(p.Navy);
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line)
                                    .Padding(3).Text(theme.Comment).FontSize(8.2f).FontColor(p.SubInk);
                            }
                        });

                        // An empty findings list gets a fixed fallback sentence. Otherwise the
                        // findings are joined with a full-width slash.
                        var findings = pair.Result.Findings.Count == 0
                            ? "際立った特徴は見つかりませんでした。"
                            : string.Join("／", pair.Result.Findings);
                        block.Item().PaddingTop(6)
                            .Text("見えている傾向\u3000" + findings)
                            .FontSize(8.4f).LineHeight(1.5f).FontColor(p.SubInk);

                        // Only the first line of the summary is shown, which keeps each block
                        // short enough to stay whole on a page.
                        block.Item().PaddingTop(4)
                            .Text("ひとこと\u3000" + FirstLine(pair.Result.Summary))
                            .FontSize(8.6f).LineHeight(1.5f).FontColor(p.Ink);
                    });
                }

                // A note about the cap is added only when more pairs exist than were shown.
                if (pairs.Count > MaxPairDetails)
                {
                    column.Item().PaddingTop(12)
                        .Text($"※ 組み合わせが多いため、ペア詳細は{MaxPairDetails}組まで掲載しています。全体のご関係は前ページの相性マトリクスをご覧ください。")
                        .FontSize(8.4f).FontColor(p.SubInk);
                }
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Normalises CRLF to LF and takes the text before the first newline. If that part is blank,
    /// the whole summary is returned instead. For example, "A\nB" gives "A", while "\nB" is
    /// returned unchanged.
    /// </summary>
    private static string FirstLine(string summary)
    {
        var first = summary.Replace("\r\n", "\n").Split('\n').FirstOrDefault();
        return string.IsNullOrWhiteSpace(first) ? summary : first;
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string familyName)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The closing heading is passed null because it has no subtitle.
                PdfReportComponents.AddHeading(column, ctx, "結び・ご利用にあたって", null);

                column.Item().PaddingTop(12)
                    .Text(familyName + " 様のご家族・親しいご関係にある皆さまが、それぞれの持ち味を知り、日々の関わり方を見つめ直すきっかけになれば幸いです。本書の評価は優劣を示すものではなく、お互いを理解し合うためのヒントとしてご活用ください。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, and a fixed line about reproduction is
                // appended after a newline.
                column.Item().PaddingTop(4)
                    .Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });

            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
