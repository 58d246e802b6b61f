/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the report's colours, design
 * themes and the per-export context every page builder receives. The palette's seven colours are
 * positional, in the order the premium themes list them: navy (headings, table heads), gold
 * (rules, accents), enji (warnings, emphasis), line (borders), washi (tinted boxes, stripes), ink
 * (body text), sub-ink (captions).
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.Pdf;

public sealed record PdfPalette(string Navy, string Gold, string Enji, string Line, string Washi, string Ink, string SubInk);

/// <summary>
/// 鑑定書のデザインテーマ。BackgroundStroke は表紙の枠線色（空なら Gold）、CoverTint は表紙の地色。
/// RequiresPremiumBuild のテーマでは本文の表も縞模様になる（PdfReportContext.PremiumInnerPages）。
/// </summary>
public sealed record ReportDesignTheme(
    string Id,
    string DisplayName,
    PdfPalette Palette,
    string BackgroundStroke,
    string CoverTint,
    bool RequiresPremiumBuild);

/// <summary>全エディション共通のテーマ。</summary>
public static class ReportDesignThemes
{
    public static ReportDesignTheme Classic { get; } = new(
        Id: "classic",
        DisplayName: "和紙（紺×金・標準）",
        Palette: new PdfPalette("#1F2F55", "#A8843A", "#8E2F3C", "#D8CFBD", "#F6F1E6", "#1E1E24", "#5B5666"),
        BackgroundStroke: "",
        CoverTint: "#FBF8F1",
        RequiresPremiumBuild: false);

    /// <summary>The kit has one shared theme, so every id, null included, resolves to Classic.</summary>
    public static ReportDesignTheme Resolve(string? id) => Classic;
}

/// <summary>
/// 1回の出力で全ページが共有する文脈。体験版（IsTrial）では、見出しの頭に TrialLabel を付け、
/// 表紙・フッター・結びに TrialFooterText を赤字で入れる。
/// </summary>
public sealed record PdfReportContext(
    PractitionerProfile Profile,
    bool IsTrial,
    string FontName,
    ReportDesignTheme Theme,
    string TrialFooterText,
    string TrialLabel)
{
    public PdfPalette Palette => Theme.Palette;

    /// <summary>Premium themes also stripe the inner tables.</summary>
    public bool PremiumInnerPages => Theme.RequiresPremiumBuild;
}
