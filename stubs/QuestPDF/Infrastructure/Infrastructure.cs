/*
 * Stand-in for QuestPDF (not served by the registry): the infrastructure types the exporters name.
 * IContainer is one empty slot of the layout tree that a fluent call fills; TextStyle is a partial
 * style whose unset fields are inherited from the enclosing DefaultTextStyle or the page.
 */
namespace QuestPDF.Infrastructure;

/// <summary>レイアウト木の空きスロット。拡張メソッド（QuestPDF.Fluent）で中身を入れる。</summary>
public interface IContainer { }

/// <summary>Document.Create に渡される文書。Page(...) でページ定義を足す。</summary>
public interface IDocumentContainer { }

/// <summary>
/// 文字スタイル。未指定の項目は外側（DefaultTextStyle・ページ既定）から継承する。
/// 値は不変で、FontSize などの拡張メソッドは変更済みの複製を返す。
/// </summary>
public sealed class TextStyle
{
    internal float? Size, LineHeightFactor;
    internal string? Color, Family;
    internal int? Weight;

    public static TextStyle Default { get; } = new();

    /// <summary>Root values used where nothing above sets them.</summary>
    internal static TextStyle Root { get; } = new() { Size = 12, Color = "#000000", Weight = 400 };

    internal TextStyle With(Action<TextStyle> set)
    {
        var copy = (TextStyle)MemberwiseClone();
        set(copy);
        return copy;
    }

    /// <summary>This style's set fields over the parent's.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        LineHeightFactor = LineHeightFactor ?? parent.LineHeightFactor,
        Color = Color ?? parent.Color,
        Family = Family ?? parent.Family,
        Weight = Weight ?? parent.Weight,
    };
}

/// <summary>GenerateImages の出力設定。</summary>
public sealed class ImageGenerationSettings
{
    /// <summary>Pixels per inch; a page of W points becomes W × RasterDpi / 72 pixels wide.</summary>
    public int RasterDpi { get; set; } = 288;
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
}

public enum ImageFormat { Png }

/// <summary>Encoder quality; PNG is lossless, so this only matters to lossy formats.</summary>
public enum ImageCompressionQuality { High }
