/*
 * Defines two premium-only report themes and a resolver that searches them first by id, ignoring
 * case, and otherwise hands the id, including null, to ReportDesignThemes.Resolve. The exporter
 * calls this resolver, so these themes can be picked alongside the shared ones.
 */
using FortuneKit.Pdf;

namespace NumerologyPro.Pdf;

/// <summary>
/// NumeroPDF PREMIUM 専用デザインテーマ。
/// FREE 版には含めないため、プレミアム EXE ビルドのエクスポーターから参照する。
/// </summary>
public static class NumerologyPremiumDesignThemes
{
    private const bool IsPremiumBuild = true;

    public static ReportDesignTheme ShinkaiNavy { get; } = new(
        Id: "shinkai-navy",
        DisplayName: "紺青（深海紺・プレミアム限定）",
        Palette: new PdfPalette("#232B4E", "#9C7A3C", "#39456E", "#C7CCDA", "#E9ECF3", "#12182A", "#3E4A66"),
        BackgroundStroke: "",
        CoverTint: "#F3F5FA",
        RequiresPremiumBuild: true);

    public static ReportDesignTheme KinariGold { get; } = new(
        Id: "kinari-gold",
        DisplayName: "生成り金（クリーム×金・プレミアム限定）",
        Palette: new PdfPalette("#6B4E14", "#B08534", "#8C6A24", "#E3D6B8", "#FBF7EE", "#2A2013", "#5C4E36"),
        BackgroundStroke: "",
        CoverTint: "#FCF7EC",
        RequiresPremiumBuild: true);

    /// <summary>
    /// Resolve searches only this list, so a theme defined above but left out of it can never be
    /// selected by id.
    /// </summary>
    public static IReadOnlyList<ReportDesignTheme> PremiumOnly { get; } = [ShinkaiNavy, KinariGold];

    /// <summary>
    /// The first case-insensitive match wins, so "KINARI-GOLD" also selects KinariGold; for any
    /// other id the result is whatever ReportDesignThemes.Resolve returns.
    /// </summary>
    public static ReportDesignTheme Resolve(string? id) =>
        PremiumOnly.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? ReportDesignThemes.Resolve(id);
}
