/*
 * Stand-in for QuestPDF (not served by the registry): the colour and page-size helpers the
 * exporters and the kit's PDF layer name. Colours are "#RRGGBB" strings; sizes are in points.
 */
namespace QuestPDF.Helpers;

public static class Colors
{
    public const string White = "#FFFFFF";
}

/// <summary>ページの大きさ（ポイント、1pt = 1/72インチ）。</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.4f, 842f);
}
