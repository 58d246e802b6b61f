/*
 * Stand-in for QuestPDF (not served by the registry): the layout tree behind the fluent calls.
 * Each element measures itself for a width (Measure), draws into a box (Draw), and splits at a
 * height (Split) into the part that fits on the current page and the rest for the next: a column
 * splits between items, a table between rows (the rest keeps the header), text between lines, and
 * decorations split their child and wrap both parts. With force set (the first thing on a fresh
 * page) an element always returns some head, drawn clipped if it is still too tall, so paging
 * always moves on.
 */
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Drawing;

/// <summary>The page being drawn, for page-number text.</summary>
internal sealed record PageState(int Number, int Total);

internal abstract class Element
{
    protected const float Eps = 0.01f;

    protected virtual IEnumerable<Element> Children => [];

    /// <summary>Resolves inherited text styles before layout.</summary>
    public virtual void Prepare(TextStyle style)
    {
        foreach (var child in Children) child.Prepare(style);
    }

    public abstract SKSize Measure(float width);

    public abstract void Draw(SKCanvas canvas, SKRect box, PageState page);

    /// <summary>Unsplittable by default: whole when it fits (or when forced), else nothing.</summary>
    public virtual (Element? Head, Element? Next) Split(float width, float height, bool force) =>
        force || Measure(width).Height <= height + Eps ? (this, null) : (null, this);

    /// <summary>Background fills are drawn without anti-aliasing, so adjacent cells leave no seam.</summary>
    protected static SKPaint Fill(string color, bool antialias = true) => new() { Color = SKColor.Parse(color), IsAntialias = antialias };
}

internal sealed class Empty : Element
{
    public override SKSize Measure(float width) => SKSize.Empty;
    public override void Draw(SKCanvas canvas, SKRect box, PageState page) { }
}

/// <summary>An IContainer: holds the one element a fluent call put into it.</summary>
internal sealed class Slot : Element, IContainer
{
    public Element Child = new Empty();
    public bool Filled;
    /// <summary>The decoration this slot is the inside of, for BorderColor.</summary>
    public Decorator? Owner;

    protected override IEnumerable<Element> Children => [Child];
    public override SKSize Measure(float width) => Child.Measure(width);
    public override void Draw(SKCanvas canvas, SKRect box, PageState page) => Child.Draw(canvas, box, page);
    public override (Element?, Element?) Split(float width, float height, bool force) => Child.Split(width, height, force);
}

/// <summary>An element around one child; splitting splits the child and wraps both parts alike.</summary>
internal abstract class Decorator : Element
{
    public Element Child = new Empty();

    protected override IEnumerable<Element> Children => [Child];
    public override SKSize Measure(float width) => Child.Measure(width);
    public override void Draw(SKCanvas canvas, SKRect box, PageState page) => Child.Draw(canvas, box, page);

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        if (Measure(width).Height <= height + Eps) return (this, null);
        var (head, rest) = Child.Split(width, height, force);
        return (head is null ? null : With(head), rest is null ? null : With(rest));
    }

    protected Decorator With(Element child)
    {
        var copy = (Decorator)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class Padding(float left, float top, float right, float bottom) : Decorator
{
    public override SKSize Measure(float width)
    {
        var inner = Child.Measure(Math.Max(0, width - left - right));
        return new SKSize(inner.Width + left + right, inner.Height + top + bottom);
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageState page) =>
        Child.Draw(canvas, new SKRect(box.Left + left, box.Top + top, box.Right - right, box.Bottom - bottom), page);

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        if (Measure(width).Height <= height + Eps) return (this, null);
        var (head, rest) = Child.Split(Math.Max(0, width - left - right), height - top - bottom, force);
        return (head is null ? null : With(head), rest is null ? null : With(rest));
    }
}

internal sealed class Background(string color) : Decorator
{
    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        using var paint = Fill(color, antialias: false);
        canvas.DrawRect(box, paint);
        Child.Draw(canvas, box, page);
    }
}

/// <summary>Lines on the chosen edges, drawn inside the box over the child; takes no room from it.</summary>
internal sealed class Border(float left, float top, float right, float bottom) : Decorator
{
    public string Color = "#000000";

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        Child.Draw(canvas, box, page);
        using var paint = Fill(Color);
        if (top > 0) canvas.DrawRect(box.Left, box.Top, box.Width, top, paint);
        if (bottom > 0) canvas.DrawRect(box.Left, box.Bottom - bottom, box.Width, bottom, paint);
        if (left > 0) canvas.DrawRect(box.Left, box.Top, left, box.Height, paint);
        if (right > 0) canvas.DrawRect(box.Right - right, box.Top, right, box.Height, paint);
    }
}

/// <summary>Takes the full width and places the child at its own width, centred or to the right.</summary>
internal sealed class Align(float factor) : Decorator
{
    public override SKSize Measure(float width) => new(width, Child.Measure(width).Height);

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        var w = Math.Min(box.Width, Child.Measure(box.Width).Width);
        var left = box.Left + (box.Width - w) * factor;
        Child.Draw(canvas, new SKRect(left, box.Top, left + w, box.Bottom), page);
    }
}

/// <summary>A fixed width and/or height; a fixed height is never split and clips its content.</summary>
internal sealed class Constrain(float? fixedWidth, float? fixedHeight) : Decorator
{
    public override SKSize Measure(float width)
    {
        var w = Math.Min(fixedWidth ?? width, width);
        var inner = Child.Measure(w);
        return new SKSize(fixedWidth.HasValue ? w : inner.Width, fixedHeight ?? inner.Height);
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        var size = Measure(box.Width);
        var rect = new SKRect(box.Left, box.Top, box.Left + (fixedWidth.HasValue ? size.Width : box.Width),
            box.Top + (fixedHeight ?? box.Height));
        canvas.Save();
        canvas.ClipRect(rect);
        Child.Draw(canvas, rect, page);
        canvas.Restore();
    }

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        if (Measure(width).Height <= height + Eps) return (this, null);
        if (fixedHeight.HasValue) return force ? (this, null) : (null, this);
        var (head, rest) = Child.Split(Math.Min(fixedWidth ?? width, width), height, force);
        return (head is null ? null : With(head), rest is null ? null : With(rest));
    }
}

/// <summary>DefaultTextStyle on a container: the partial style applies to everything inside.</summary>
internal sealed class StyleScope(TextStyle partial) : Decorator
{
    public override void Prepare(TextStyle style) => Child.Prepare(partial.Over(style));
}

/// <summary>Moves to the next page whole rather than split, unless it is taller than a page.</summary>
internal sealed class ShowEntire : Decorator
{
    public override (Element?, Element?) Split(float width, float height, bool force) =>
        Measure(width).Height <= height + Eps ? (this, null) : force ? base.Split(width, height, force) : (null, this);
}

internal sealed class ColumnElement : Element
{
    public List<Element> Items = [];

    protected override IEnumerable<Element> Children => Items;

    public override SKSize Measure(float width)
    {
        float w = 0, h = 0;
        foreach (var item in Items)
        {
            var s = item.Measure(width);
            w = Math.Max(w, s.Width);
            h += s.Height;
        }
        return new SKSize(w, h);
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        var y = box.Top;
        foreach (var item in Items)
        {
            var h = item.Measure(box.Width).Height;
            item.Draw(canvas, new SKRect(box.Left, y, box.Right, y + h), page);
            y += h;
        }
    }

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        if (Measure(width).Height <= height + Eps) return (this, null);
        var head = new List<Element>();
        var rest = new List<Element>();
        float y = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var h = Items[i].Measure(width).Height;
            if (y + h <= height + Eps)
            {
                head.Add(Items[i]);
                y += h;
                continue;
            }
            // Only the first item on a fresh page is forced; later ones wait for the next page.
            var (part, remainder) = Items[i].Split(width, height - y, force && head.Count == 0);
            if (part is not null) head.Add(part);
            if (remainder is not null) rest.Add(remainder);
            rest.AddRange(Items.Skip(i + 1));
            break;
        }
        return (head.Count == 0 ? null : new ColumnElement { Items = head }, rest.Count == 0 ? null : new ColumnElement { Items = rest });
    }
}

/// <summary>Items side by side: constant widths, auto widths (the child's own), then relative shares.</summary>
internal sealed class RowElement : Element
{
    public List<(char Kind, float Size, Element Child)> Items = [];

    protected override IEnumerable<Element> Children => Items.Select(i => i.Child);

    private float[] Widths(float width)
    {
        var widths = new float[Items.Count];
        var left = width;
        for (var i = 0; i < Items.Count; i++)
        {
            var (kind, size, child) = Items[i];
            if (kind == 'r') continue;
            widths[i] = kind == 'c' ? size : Math.Min(Math.Max(0, left), child.Measure(Math.Max(0, left)).Width);
            left -= widths[i];
        }
        var total = Items.Where(i => i.Kind == 'r').Sum(i => i.Size);
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == 'r') widths[i] = Math.Max(0, left) * Items[i].Size / total;
        }
        return widths;
    }

    public override SKSize Measure(float width)
    {
        var widths = Widths(width);
        float h = 0;
        for (var i = 0; i < Items.Count; i++) h = Math.Max(h, Items[i].Child.Measure(widths[i]).Height);
        return new SKSize(Items.Any(i => i.Kind == 'r') ? width : widths.Sum(), h);
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        var widths = Widths(box.Width);
        var x = box.Left;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Child.Draw(canvas, new SKRect(x, box.Top, x + widths[i], box.Bottom), page);
            x += widths[i];
        }
    }
}

/// <summary>
/// Cells fill the columns left to right, one row after another. Every cell of a row is drawn at
/// the row's height, so backgrounds and bottom borders line up. The header repeats on each page.
/// </summary>
internal sealed class TableElement : Element
{
    public List<(bool Relative, float Size)> Columns = [];
    public List<Element> Header = [], Cells = [];

    protected override IEnumerable<Element> Children => Header.Concat(Cells);

    private float[] Widths(float width)
    {
        var fixedTotal = Columns.Where(c => !c.Relative).Sum(c => c.Size);
        var relativeTotal = Columns.Where(c => c.Relative).Sum(c => c.Size);
        return Columns.Select(c => c.Relative ? Math.Max(0, width - fixedTotal) * c.Size / relativeTotal : c.Size).ToArray();
    }

    private List<Element[]> Rows(List<Element> cells) =>
        Columns.Count == 0 ? [] : cells.Chunk(Columns.Count).ToList();

    private static float RowHeight(Element[] row, float[] widths) =>
        row.Select((cell, i) => cell.Measure(widths[i]).Height).DefaultIfEmpty(0).Max();

    public override SKSize Measure(float width)
    {
        var widths = Widths(width);
        return new SKSize(width, Rows(Header).Concat(Rows(Cells)).Sum(r => RowHeight(r, widths)));
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        var widths = Widths(box.Width);
        var y = box.Top;
        foreach (var row in Rows(Header).Concat(Rows(Cells)))
        {
            var h = RowHeight(row, widths);
            var x = box.Left;
            for (var i = 0; i < row.Length; i++)
            {
                row[i].Draw(canvas, new SKRect(x, y, x + widths[i], y + h), page);
                x += widths[i];
            }
            y += h;
        }
    }

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        if (Measure(width).Height <= height + Eps) return (this, null);
        var widths = Widths(width);
        var y = Rows(Header).Sum(r => RowHeight(r, widths));
        var rows = Rows(Cells);
        var fit = 0;
        while (fit < rows.Count && y + RowHeight(rows[fit], widths) <= height + Eps) y += RowHeight(rows[fit++], widths);
        if (fit == 0 && !force) return (null, this);
        fit = Math.Max(fit, Math.Min(1, rows.Count));
        var taken = Math.Min(Cells.Count, fit * Columns.Count);
        var head = new TableElement { Columns = Columns, Header = Header, Cells = Cells.Take(taken).ToList() };
        return (head, taken >= Cells.Count ? null : new TableElement { Columns = Columns, Header = Header, Cells = Cells.Skip(taken).ToList() });
    }
}

internal sealed class LineElement(float thickness) : Element
{
    public string Color = "#000000";

    public override SKSize Measure(float width) => new(width, thickness);

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        using var paint = Fill(Color);
        canvas.DrawRect(box.Left, box.Top, box.Width, thickness, paint);
    }
}

/// <summary>
/// SVG markup drawn through Svg.Skia, scaled to the available width keeping its aspect ratio. Too
/// tall for a fresh page, it is shrunk to the height that is left.
/// </summary>
internal sealed class SvgElement : Element
{
    private readonly SKSvg _svg = new();
    private readonly SKPicture? _picture;
    private float? _maxHeight;

    public SvgElement(string markup) => _picture = string.IsNullOrWhiteSpace(markup) ? null : _svg.FromSvg(markup);

    public override SKSize Measure(float width)
    {
        if (_picture is null || _picture.CullRect.Width <= 0) return SKSize.Empty;
        var r = _picture.CullRect;
        var h = r.Height * width / r.Width;
        return _maxHeight < h ? new SKSize(r.Width * _maxHeight.Value / r.Height, _maxHeight.Value) : new SKSize(width, h);
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        if (_picture is null || _picture.CullRect.Width <= 0) return;
        var r = _picture.CullRect;
        var scale = Math.Min(box.Width / r.Width, box.Height / r.Height);
        canvas.Save();
        canvas.Translate(box.Left + (box.Width - r.Width * scale) / 2, box.Top);
        canvas.Scale(scale);
        canvas.Translate(-r.Left, -r.Top);
        canvas.DrawPicture(_picture);
        canvas.Restore();
    }

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        if (Measure(width).Height <= height + Eps) return (this, null);
        if (!force) return (null, this);
        var shrunk = (SvgElement)MemberwiseClone();
        shrunk._maxHeight = Math.Max(1, height);
        return (shrunk, null);
    }
}
