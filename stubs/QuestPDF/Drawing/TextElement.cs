/*
 * Stand-in for QuestPDF (not served by the registry): a text block of styled spans, wrapped to its
 * width. Lines break at spaces, and between any two characters where either is Japanese (or
 * another wide character), except before closing marks such as 。、）」 and after opening ones such
 * as （「; a word longer than the line is cut where it overflows. "\n" starts a new line. Each
 * character is drawn with the face FontManager picks for it, so symbols and kanji fall back to a
 * face that has them. A block splits between lines across pages.
 */
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

/// <summary>One span: fixed text, or text made per page (page number, page count).</summary>
internal sealed class Span
{
    public string Text = "";
    public Func<PageState, string>? PerPage;
    public TextStyle Style = TextStyle.Default;
    public TextStyle Resolved = TextStyle.Root;
}

internal sealed class TextElement : Element
{
    private const string NoLineStart = "、。，．・：；？！ー）」』】〕〉》”’…‥々ゃゅょっぁぃぅぇぉャュョッァィゥェォ〜,.;:!?)]}";
    private const string NoLineEnd = "（「『【〔〈《“‘([{";

    /// <summary>The page being drawn, so page-number text measures at its real width while drawing.</summary>
    [ThreadStatic] internal static PageState? CurrentPage;

    public List<Span> Spans = [];
    private int _skip;
    private int? _take;
    private (float Width, List<Line> Lines)? _cache;

    private sealed record Glyph(string Text, int CodePoint, SKFont Font, string Color, float Advance, float LineHeight);

    private sealed record Line(List<Glyph> Glyphs, float Width, float Height);

    public override void Prepare(TextStyle style)
    {
        foreach (var span in Spans) span.Resolved = span.Style.Over(style);
    }

    private List<Line> Layout(float width, PageState? page)
    {
        var perPage = Spans.Any(s => s.PerPage is not null);
        if (!perPage && _cache is { } c && Math.Abs(c.Width - width) < Eps) return c.Lines;
        var glyphs = new List<Glyph>();
        foreach (var span in Spans)
        {
            var text = span.PerPage is null ? span.Text : span.PerPage(page ?? CurrentPage ?? new PageState(888, 888));
            var st = span.Resolved;
            var weight = st.Weight ?? 400;
            var primary = FontManager.Typeface(st.Family, weight);
            foreach (var rune in text.Replace("\r\n", "\n").EnumerateRunes())
            {
                var face = FontManager.ForCharacter(primary, rune.Value);
                var font = FontManager.Font(face, st.Size ?? 12, weight >= 600 && face.FontWeight < 600);
                var s = rune.ToString();
                var lineHeight = st.LineHeightFactor is { } f ? font.Size * f : font.Spacing;
                glyphs.Add(new Glyph(s, rune.Value, font, st.Color ?? "#000000", rune.Value == '\n' ? 0 : FontManager.Advance(font, s, rune.Value), lineHeight));
            }
        }
        var lines = Wrap(glyphs, width);
        if (!perPage) _cache = (width, lines);
        return lines;
    }

    private static bool Wide(int cp) => cp >= 0x2190;

    private static bool CanBreakBefore(List<Glyph> g, int i) =>
        g[i - 1].CodePoint == ' ' ||
        ((Wide(g[i - 1].CodePoint) || Wide(g[i].CodePoint)) && g[i].CodePoint != ' ' &&
         !NoLineStart.Contains(g[i].Text, StringComparison.Ordinal) && !NoLineEnd.Contains(g[i - 1].Text, StringComparison.Ordinal));

    private List<Line> Wrap(List<Glyph> glyphs, float width)
    {
        var lines = new List<Line>();
        var start = 0;
        var lastBreak = -1;
        float x = 0;
        for (var i = 0; i < glyphs.Count; i++)
        {
            var g = glyphs[i];
            if (g.CodePoint == '\n')
            {
                lines.Add(MakeLine(glyphs, start, i, g));
                start = i + 1;
                x = 0;
                continue;
            }
            if (i > start && CanBreakBefore(glyphs, i)) lastBreak = i;
            if (x + g.Advance > width + Eps && i > start && g.CodePoint != ' ')
            {
                var at = lastBreak > start ? lastBreak : i;
                lines.Add(MakeLine(glyphs, start, at, g));
                start = at;
                while (start < i && glyphs[start].CodePoint == ' ') start++;
                x = glyphs.Skip(start).Take(i - start).Sum(q => q.Advance);
            }
            x += g.Advance;
        }
        if (start < glyphs.Count || lines.Count == 0 || glyphs[^1].CodePoint == '\n')
        {
            lines.Add(MakeLine(glyphs, start, glyphs.Count, glyphs.Count > 0 ? glyphs[^1] : null));
        }
        return lines;
    }

    /// <summary>Glyphs [from, to) as one line; trailing spaces do not count towards its width.</summary>
    private Line MakeLine(List<Glyph> glyphs, int from, int to, Glyph? near)
    {
        var part = glyphs.GetRange(from, to - from);
        var visible = part.Count;
        while (visible > 0 && part[visible - 1].CodePoint == ' ') visible--;
        var height = part.Count > 0 ? part.Max(g => g.LineHeight) : near?.LineHeight ?? EmptyLineHeight();
        return new Line(part, part.Take(visible).Sum(g => g.Advance), height);
    }

    private float EmptyLineHeight()
    {
        var st = Spans.Count > 0 ? Spans[0].Resolved : TextStyle.Root;
        var font = FontManager.Font(FontManager.Typeface(st.Family, st.Weight ?? 400), st.Size ?? 12, false);
        return st.LineHeightFactor is { } f ? font.Size * f : font.Spacing;
    }

    private IEnumerable<Line> Visible(float width, PageState? page)
    {
        var lines = Layout(width, page).Skip(_skip);
        return _take is { } take ? lines.Take(take) : lines;
    }

    public override SKSize Measure(float width)
    {
        var lines = Visible(width, null).ToList();
        return new SKSize(lines.Select(l => l.Width).DefaultIfEmpty(0).Max(), lines.Sum(l => l.Height));
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageState page)
    {
        var y = box.Top;
        foreach (var line in Visible(box.Width, page))
        {
            // The baseline sits so that the tallest glyph box is centred in the line's height.
            var ascent = line.Glyphs.Select(g => -g.Font.Metrics.Ascent).DefaultIfEmpty(0).Max();
            var descent = line.Glyphs.Select(g => g.Font.Metrics.Descent).DefaultIfEmpty(0).Max();
            var baseline = y + (line.Height - ascent - descent) / 2 + ascent;
            var x = box.Left;
            var run = new StringBuilder();
            Glyph? first = null;
            float runX = x;
            foreach (var g in line.Glyphs.Append(null))
            {
                if (first is not null && (g is null || g.Font != first.Font || g.Color != first.Color))
                {
                    using var paint = Fill(first.Color);
                    canvas.DrawText(run.ToString(), runX, baseline, SKTextAlign.Left, first.Font, paint);
                    run.Clear();
                    first = null;
                }
                if (g is null) break;
                if (first is null)
                {
                    first = g;
                    runX = x;
                }
                run.Append(g.Text);
                x += g.Advance;
            }
            y += line.Height;
        }
    }

    public override (Element?, Element?) Split(float width, float height, bool force)
    {
        var lines = Visible(width, null).ToList();
        var fit = 0;
        float y = 0;
        while (fit < lines.Count && y + lines[fit].Height <= height + Eps) y += lines[fit++].Height;
        if (fit == lines.Count) return (this, null);
        if (fit == 0 && !force) return (null, this);
        fit = Math.Max(fit, 1);
        var head = (TextElement)MemberwiseClone();
        head._take = fit;
        var rest = (TextElement)MemberwiseClone();
        rest._skip = _skip + fit;
        rest._take = _take - fit;
        return (head, rest);
    }
}
