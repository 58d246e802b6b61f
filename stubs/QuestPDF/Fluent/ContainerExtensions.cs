/*
 * Stand-in for QuestPDF (not served by the registry): the fluent calls on IContainer. A decorating
 * call (padding, background, border, alignment, size, style) fills the slot with its element and
 * returns the slot inside it; a content call (Column, Row, Table, Text, Svg, LineHorizontal) fills
 * the slot and ends the chain. A slot takes one element: filling it twice is an error, as in
 * QuestPDF.
 */
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>LineHorizontal の戻り値。</summary>
public sealed class LineDescriptor
{
    internal readonly LineElement Element;

    internal LineDescriptor(LineElement element) => Element = element;

    public LineDescriptor LineColor(string color)
    {
        Element.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    private static void Fill(IContainer container, Element element)
    {
        var slot = (Slot)container;
        if (slot.Filled) throw new InvalidOperationException("This container already has content.");
        slot.Child = element;
        slot.Filled = true;
    }

    private static IContainer Wrap(IContainer container, Decorator decorator)
    {
        Fill(container, decorator);
        var inner = new Slot { Owner = decorator };
        decorator.Child = inner;
        return inner;
    }

    public static IContainer Padding(this IContainer c, float value) => Wrap(c, new Padding(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new Padding(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => Wrap(c, new Padding(0, 0, 0, value));

    public static IContainer Background(this IContainer c, string color) => Wrap(c, new Background(color));

    public static IContainer Border(this IContainer c, float width) => Wrap(c, new Border(width, width, width, width));
    public static IContainer BorderBottom(this IContainer c, float width) => Wrap(c, new Border(0, 0, 0, width));

    /// <summary>Colours the border set by the Border call just before it.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (((Slot)c).Owner is Border border) border.Color = color;
        return c;
    }

    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new Align(0.5f));
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new Align(1));

    public static IContainer Width(this IContainer c, float value) => Wrap(c, new Constrain(value, null));
    public static IContainer Height(this IContainer c, float value) => Wrap(c, new Constrain(null, value));

    /// <summary>Keeps the content on one page, moving it to the next one whole when it does not fit.</summary>
    public static IContainer ShowEntire(this IContainer c) => Wrap(c, new ShowEntire());

    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> handler) =>
        Wrap(c, new StyleScope(handler(TextStyle.Default)));

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Fill(c, descriptor.Element);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Fill(c, descriptor.Element);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Fill(c, descriptor.Element);
    }

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var span = new Span { Text = text ?? "" };
        Fill(c, new TextElement { Spans = [span] });
        return new TextBlockDescriptor(span);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Fill(c, descriptor.Element);
    }

    /// <summary>SVG markup, scaled to the available width.</summary>
    public static void Svg(this IContainer c, string svgMarkup) => Fill(c, new SvgElement(svgMarkup));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
    {
        var line = new LineElement(thickness);
        Fill(c, line);
        return new LineDescriptor(line);
    }
}
