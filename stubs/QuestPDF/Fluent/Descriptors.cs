/*
 * Stand-in for QuestPDF (not served by the registry): the descriptors handed to Column, Row, Table
 * and Text callbacks, and the style methods on text spans and TextStyle.
 */
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Element = new();

    /// <summary>A new item below the previous ones.</summary>
    public IContainer Item()
    {
        var slot = new Slot();
        Element.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly RowElement Element = new();

    private IContainer Add(char kind, float size)
    {
        var slot = new Slot();
        Element.Items.Add((kind, size, slot));
        return slot;
    }

    /// <summary>A share of the width left after constant and auto items, in proportion to size.</summary>
    public IContainer RelativeItem(float size = 1) => Add('r', size);

    /// <summary>An item of a fixed width in points.</summary>
    public IContainer ConstantItem(float size) => Add('c', size);

    /// <summary>An item as wide as its content.</summary>
    public IContainer AutoItem() => Add('a', 0);
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<(bool Relative, float Size)> Columns = [];

    public void ConstantColumn(float width) => Columns.Add((false, width));

    public void RelativeColumn(float width = 1) => Columns.Add((true, width));
}

/// <summary>Table.Header の中身。Cell() は見出し行を左から順に埋める。</summary>
public sealed class TableCellDescriptor
{
    internal readonly List<Element> Cells;

    internal TableCellDescriptor(List<Element> cells) => Cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableElement Element = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        var descriptor = new TableColumnsDefinitionDescriptor();
        handler(descriptor);
        Element.Columns = descriptor.Columns;
    }

    /// <summary>Header cells, repeated at the top of every page the table runs onto.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.Header));

    /// <summary>The next body cell: cells fill the columns left to right, then the next row.</summary>
    public IContainer Cell()
    {
        var slot = new Slot();
        Element.Cells.Add(slot);
        return slot;
    }
}

/// <summary>Text(t => ...) の中身。Span を順に並べる。</summary>
public sealed class TextDescriptor
{
    internal readonly TextElement Element = new();

    private TextSpanDescriptor Add(Span span)
    {
        Element.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public TextSpanDescriptor Span(string? text) => Add(new Span { Text = text ?? "" });

    public TextSpanDescriptor CurrentPageNumber() => Add(new Span { PerPage = p => p.Number.ToString() });

    public TextSpanDescriptor TotalPages() => Add(new Span { PerPage = p => p.Total.ToString() });
}

public class TextSpanDescriptor
{
    internal readonly Span Span;

    internal TextSpanDescriptor(Span span) => Span = span;
}

/// <summary>Text("...") の戻り値。スタイルはその1つの文字列に掛かる。</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(Span span) : base(span) { }
}

public static class TextSpanDescriptorExtensions
{
    private static T Set<T>(T descriptor, Action<TextStyle> set) where T : TextSpanDescriptor
    {
        descriptor.Span.Style = descriptor.Span.Style.With(set);
        return descriptor;
    }

    public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor => Set(descriptor, s => s.Size = value);
    public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor => Set(descriptor, s => s.Color = color);
    /// <summary>Line height as a multiple of the font size.</summary>
    public static T LineHeight<T>(this T descriptor, float factor) where T : TextSpanDescriptor => Set(descriptor, s => s.LineHeightFactor = factor);
    public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor => Set(descriptor, s => s.Weight = 600);
    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor => Set(descriptor, s => s.Weight = 700);
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(s => s.Size = value);
    public static TextStyle FontColor(this TextStyle style, string color) => style.With(s => s.Color = color);
    public static TextStyle FontFamily(this TextStyle style, string family) => style.With(s => s.Family = family);
    /// <summary>Line height as a multiple of the font size.</summary>
    public static TextStyle LineHeight(this TextStyle style, float factor) => style.With(s => s.LineHeightFactor = factor);
}
