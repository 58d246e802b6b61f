/*
 * Stand-in for QuestPDF (not served by the registry): font registration and lookup. A family name
 * resolves first to faces registered under it, then to an installed family of exactly that name
 * (SKFontManager.MatchFamily), and otherwise to a face that has Japanese glyphs
 * (SKFontManager.MatchCharacter for '日'). Characters the chosen face lacks (symbols such as ◎ ☆,
 * or kanji in a Latin face) take a per-character fallback face, so Japanese text never turns into
 * empty boxes.
 *
 * The PDF's text layer maps each glyph back to the first code point the font's cmap gives it, and
 * CJK fonts give one glyph to several code points (生 U+751F is also the Kangxi radical ⽣ U+2F63,
 * ・ U+30FB also ‧ U+2027). So every face is rebuilt, when needed, with a cmap that drops such
 * lower aliases, leaving each glyph's own CJK code point first: copied text then reads 生, not ⽣.
 */
using System.Buffers.Binary;
using SkiaSharp;

namespace QuestPDF.Drawing;

public static class FontManager
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, List<SKTypeface>> Registered = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(string, int), SKTypeface> Resolved = new();
    private static readonly Dictionary<(IntPtr, int), SKTypeface> Fallbacks = new();
    private static readonly Dictionary<(IntPtr, float, int), float> Advances = new();
    private static readonly Dictionary<(IntPtr, float, bool), SKFont> Fonts = new();
    private static readonly Dictionary<string, SKTypeface> Unaliased = new();

    /// <summary>Registers the face in the stream under fontName, whatever family the file names.</summary>
    public static void RegisterFontWithCustomName(string fontName, Stream stream)
    {
        var typeface = SKTypeface.FromStream(stream) ?? throw new ArgumentException("Not a font file.", nameof(stream));
        lock (Gate)
        {
            typeface = Unalias(typeface);
            if (!Registered.TryGetValue(fontName, out var list)) Registered[fontName] = list = [];
            list.Add(typeface);
            Resolved.Clear();
        }
    }

    /// <summary>The face for a family and weight (400 regular, 600 semibold, 700 bold).</summary>
    internal static SKTypeface Typeface(string? family, int weight)
    {
        lock (Gate)
        {
            var key = (family ?? "", weight);
            if (Resolved.TryGetValue(key, out var found)) return found;
            var style = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            SKTypeface? typeface = null;
            if (family is not null && Registered.TryGetValue(family, out var list))
            {
                typeface = list.MinBy(t => Math.Abs(t.FontWeight - weight));
            }
            else if (family is not null)
            {
                var match = SKFontManager.Default.MatchFamily(family, style);
                if (match is not null && string.Equals(match.FamilyName, family, StringComparison.OrdinalIgnoreCase)) typeface = match;
            }
            typeface ??= SKFontManager.Default.MatchCharacter(null, style, ["ja"], '日') ?? SKTypeface.Default;
            return Resolved[key] = Unalias(typeface);
        }
    }

    /// <summary>The primary face when it has a glyph for the code point, else a face that does.</summary>
    internal static SKTypeface ForCharacter(SKTypeface primary, int codePoint)
    {
        if (codePoint < 0x20 || Font(primary, 12, false).ContainsGlyph(codePoint)) return primary;
        lock (Gate)
        {
            var key = (primary.Handle, codePoint);
            if (!Fallbacks.TryGetValue(key, out var face))
            {
                var match = SKFontManager.Default.MatchCharacter(null, primary.FontStyle, ["ja"], codePoint);
                Fallbacks[key] = face = match is null ? primary : Unalias(match);
            }
            return face;
        }
    }

    /// <summary>One shared SKFont per face, size and synthetic bold, so runs of equal style draw together.</summary>
    internal static SKFont Font(SKTypeface face, float size, bool embolden)
    {
        lock (Gate)
        {
            var key = (face.Handle, size, embolden);
            if (!Fonts.TryGetValue(key, out var font)) Fonts[key] = font = new SKFont(face, size) { Embolden = embolden, Subpixel = true };
            return font;
        }
    }

    /// <summary>Advance width of one character, cached per face and size.</summary>
    internal static float Advance(SKFont font, string text, int codePoint)
    {
        lock (Gate)
        {
            var key = (font.Typeface.Handle, font.Size, codePoint);
            if (!Advances.TryGetValue(key, out var width)) Advances[key] = width = font.MeasureText(text);
            return width;
        }
    }

    /// <summary>Preferred first: CJK and fullwidth blocks; last: radicals and compatibility ideographs.</summary>
    private static int Rank(int cp) =>
        cp is >= 0x2E80 and <= 0x2FDF or >= 0xF900 and <= 0xFAFF or >= 0x2F800 and <= 0x2FA1F ? 2
        : cp is >= 0x3000 and <= 0x9FFF or >= 0xFF00 and <= 0xFFEF or >= 0x20000 ? 0 : 1;

    /// <summary>
    /// The same face with a cmap (format 12) that keeps, for each glyph, only the code points from
    /// its preferred one upwards; the face itself when no glyph has a lower alias.
    /// </summary>
    private static SKTypeface Unalias(SKTypeface face)
    {
        var key = $"{face.FamilyName}|{face.FontWeight}|{face.FontWidth}|{face.FontSlant}";
        if (Unaliased.TryGetValue(key, out var done)) return done;
        var codePoints = Enumerable.Range(0, 0x30000).ToArray();
        var glyphs = new ushort[codePoints.Length];
        using (var font = new SKFont(face)) font.GetGlyphs(codePoints, glyphs);
        var winner = new Dictionary<ushort, int>();
        foreach (var cp in codePoints)
        {
            var g = glyphs[cp];
            if (g != 0 && (!winner.TryGetValue(g, out var w) || Rank(cp) < Rank(w))) winner[g] = cp;
        }
        var kept = codePoints.Where(cp => glyphs[cp] != 0 && cp >= winner[glyphs[cp]]).ToList();
        if (kept.Count == codePoints.Count(cp => glyphs[cp] != 0)) return Unaliased[key] = face;

        var groups = new List<(int Start, int End, int Glyph)>();
        foreach (var cp in kept)
        {
            if (groups.Count > 0 && groups[^1].End == cp - 1 && groups[^1].Glyph + cp - groups[^1].Start == glyphs[cp]) groups[^1] = (groups[^1].Start, cp, groups[^1].Glyph);
            else groups.Add((cp, cp, glyphs[cp]));
        }
        var cmap = new byte[12 + 16 + 12 * groups.Count];
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(2), 1);
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(4), 3);
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(6), 10);
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(8), 12);
        BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(12), 12);
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(16), (uint)(16 + 12 * groups.Count));
        BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(24), (uint)groups.Count);
        for (var i = 0; i < groups.Count; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(28 + 12 * i), (uint)groups[i].Start);
            BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(32 + 12 * i), (uint)groups[i].End);
            BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(36 + 12 * i), (uint)groups[i].Glyph);
        }

        // A plain sfnt file: header, table records sorted by tag, then each table 4-byte aligned.
        const uint CmapTag = 0x636D6170, CffTag = 0x43464620;
        var tags = face.GetTableTags().Order().ToArray();
        var tables = tags.Select(t => t == CmapTag ? cmap : face.GetTableData(t)).ToArray();
        var offset = 12 + 16 * tags.Length;
        var size = offset + tables.Sum(t => (t.Length + 3) & ~3);
        var file = new byte[size];
        var log2 = (int)Math.Log2(tags.Length);
        BinaryPrimitives.WriteUInt32BigEndian(file, tags.Contains(CffTag) ? 0x4F54544Fu : 0x00010000u);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(4), (ushort)tags.Length);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(6), (ushort)(16 << log2));
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(8), (ushort)log2);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(10), (ushort)(16 * tags.Length - (16 << log2)));
        for (var i = 0; i < tags.Length; i++)
        {
            var record = file.AsSpan(12 + 16 * i);
            BinaryPrimitives.WriteUInt32BigEndian(record, tags[i]);
            BinaryPrimitives.WriteUInt32BigEndian(record[8..], (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(record[12..], (uint)tables[i].Length);
            tables[i].CopyTo(file, offset);
            offset += (tables[i].Length + 3) & ~3;
        }
        return Unaliased[key] = SKTypeface.FromData(SKData.CreateCopy(file)) ?? face;
    }
}
