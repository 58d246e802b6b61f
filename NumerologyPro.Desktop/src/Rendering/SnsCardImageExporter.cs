/*
 * Draws the SNS post cards as PNG images with WPF imaging (DrawingVisual, FormattedText,
 * RenderTargetBitmap, PngBitmapEncoder). The texts come from SnsContentBuilder's cards for the date,
 * calculated under the chart's calculation profile; nothing personal from the chart is printed, only
 * the practitioner's brand in the footer. Square cards are 1080×1080 and portrait cards 1080×1350;
 * the colour theme picks the background, ink and accent. Must run on a WPF (STA) thread, as App's
 * --export-sns mode does. A card that cannot be written comes back with an empty OutputPath and the
 * reason in Message.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Services;
using NumerologyPro.Text;

namespace NumerologyPro.Desktop.Rendering;

public sealed class SnsCardImageExporter : ISnsCardImageExporter
{
    private const double Width = 1080;
    private static readonly CultureInfo Japanese = CultureInfo.GetCultureInfo("ja-JP");
    private static readonly FontFamily Font = new("Yu Gothic UI, Meiryo, Segoe UI");

    private sealed record Palette(Brush Background, Brush Ink, Brush Accent, Brush Sub);

    public SnsCardExportResult Export(SnsCardExportRequest request)
    {
        try
        {
            var height = request.Size == SnsCardSizeKind.Portrait ? 1350d : 1080d;
            var palette = PaletteFor(request.ColorTheme);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(palette.Background, null, new Rect(0, 0, Width, height));
                dc.DrawRectangle(null, new Pen(palette.Accent, 4), new Rect(36, 36, Width - 72, height - 72));
                var top = request.Size == SnsCardSizeKind.Portrait ? 150d : 90d;
                switch (request.Template)
                {
                    case SnsCardTemplateKind.DayCard: DrawDayCard(dc, request, palette, top); break;
                    case SnsCardTemplateKind.FortuneDial: DrawFortuneDial(dc, request, palette, top); break;
                    default: DrawDayNumberCard(dc, request, palette, top); break;
                }
                Text(dc, request.Profile.Brand, 30, palette.Sub, height - 100);
            }

            var bitmap = new RenderTargetBitmap((int)Width, (int)height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(request.OutputDirectory);
            var path = Path.Combine(Path.GetFullPath(request.OutputDirectory),
                $"sns-{request.Template}-{request.Date:yyyyMMdd}-{request.Size}-{request.ColorTheme}.png".ToLowerInvariant());
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
            return new SnsCardExportResult(path, request.Date, $"SNS画像を書き出しました（{request.Date:yyyy/MM/dd}）。");
        }
        catch (Exception ex)
        {
            return new SnsCardExportResult("", request.Date, "SNS画像を書き出せませんでした: " + ex.Message);
        }
    }

    public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request)
        => Enumerable.Range(0, 7).Select(offset => Export(request with { Date = request.Date.AddDays(offset) })).ToList();

    /// <summary>1＝今日の数字カード：世界日（ユニバーサル・デー）の数とその意味。</summary>
    private static void DrawDayNumberCard(DrawingContext dc, SnsCardExportRequest request, Palette palette, double y)
    {
        var card = SnsContentBuilder.BuildTodayWorld(request.Chart.Profile, request.Date);
        y = Text(dc, "今日の数字", 52, palette.Accent, y, bold: true);
        y = Text(dc, DateLabel(card.Date), 38, palette.Sub, y + 10);
        y = Text(dc, card.UniversalDayLabel, 230, palette.Ink, y + 10, bold: true);
        y = Text(dc, card.Theme, 56, palette.Accent, y, bold: true);
        y = Text(dc, card.Meaning, 34, palette.Ink, y + 24);
        Text(dc, $"世界年 {card.UniversalYearLabel}　世界月 {card.UniversalMonthLabel}", 32, palette.Sub, y + 24);
    }

    /// <summary>2＝今日カード：今日が誕生日の人の誕生数と、その数の持ち味。</summary>
    private static void DrawDayCard(DrawingContext dc, SnsCardExportRequest request, Palette palette, double y)
    {
        var card = SnsContentBuilder.BuildTodayBorn(request.Chart.Profile, request.Date);
        y = Text(dc, "今日生まれの人の数", 52, palette.Accent, y, bold: true);
        y = Text(dc, DateLabel(card.Date), 38, palette.Sub, y + 10);
        y = Text(dc, card.BirthdayLabel, 230, palette.Ink, y + 10, bold: true);
        y = Text(dc, card.Theme, 56, palette.Accent, y, bold: true);
        y = Text(dc, card.Keywords, 36, palette.Sub, y + 12);
        Text(dc, card.Meaning, 34, palette.Ink, y + 24);
    }

    /// <summary>
    /// 3＝運勢ダイヤル：1〜9 の文字盤で今日の世界日の数を示し、下に7日分の世界日を並べる。マスター数の日は
    /// その一桁の数（11→2・22→4・33→6）を指す。
    /// </summary>
    private static void DrawFortuneDial(DrawingContext dc, SnsCardExportRequest request, Palette palette, double y)
    {
        var card = SnsContentBuilder.BuildTodayWorld(request.Chart.Profile, request.Date);
        var day = UniversalNumberCalculator.For(request.Date, request.Chart.Profile).UniversalDay;
        var pointer = day.Value > 9 ? day.Value % 9 : day.Value;
        y = Text(dc, "今日の運勢ダイヤル", 50, palette.Accent, y, bold: true);
        y = Text(dc, DateLabel(card.Date), 34, palette.Sub, y + 6);

        const double radius = 230;
        var center = new Point(Width / 2, y + 40 + radius);
        dc.DrawEllipse(null, new Pen(palette.Sub, 3), center, radius + 50, radius + 50);
        for (var n = 1; n <= 9; n++)
        {
            var angle = (n - 1) * 2 * Math.PI / 9 - Math.PI / 2;
            var at = new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            if (n == pointer)
            {
                dc.DrawEllipse(palette.Accent, null, at, 46, 46);
                dc.DrawLine(new Pen(palette.Accent, 6), center, at);
            }
            var label = Formatted(n.ToString(CultureInfo.InvariantCulture), 48, n == pointer ? palette.Background : palette.Ink, true, 100);
            dc.DrawText(label, new Point(at.X - 50, at.Y - label.Height / 2));
        }
        dc.DrawEllipse(palette.Background, new Pen(palette.Accent, 3), center, 110, 110);
        var dayLabel = Formatted(card.UniversalDayLabel, 64, palette.Ink, true, 220);
        dc.DrawText(dayLabel, new Point(center.X - 110, center.Y - dayLabel.Height + 10));
        var theme = Formatted(card.Theme, 24, palette.Accent, true, 200);
        dc.DrawText(theme, new Point(center.X - 100, center.Y + 14));

        var week = SnsContentBuilder.BuildWeek(request.Chart.Profile, request.Date);
        var boxTop = center.Y + radius + 80;
        const double box = 124, gap = 10;
        var left = (Width - (7 * box + 6 * gap)) / 2;
        foreach (var (d, i) in week.Days.Select((d, i) => (d, i)))
        {
            var x = left + i * (box + gap);
            dc.DrawRectangle(d.IsMaster ? palette.Accent : null, new Pen(palette.Sub, 2), new Rect(x, boxTop, box, 110));
            var ink = d.IsMaster ? palette.Background : palette.Ink;
            var date = Formatted(d.Date.ToString("M/d（ddd）", Japanese), 22, ink, false, box);
            dc.DrawText(date, new Point(x, boxTop + 10));
            var value = Formatted(d.UniversalDayLabel, 40, ink, true, box);
            dc.DrawText(value, new Point(x, boxTop + 48));
        }
    }

    private static string DateLabel(DateOnly date) => date.ToString("yyyy年M月d日（ddd）", Japanese);

    /// <summary>Draws centred, wrapped text across the card between the margins and returns the y below it.</summary>
    private static double Text(DrawingContext dc, string text, double size, Brush brush, double y, bool bold = false)
    {
        var formatted = Formatted(text, size, brush, bold, Width - 200);
        dc.DrawText(formatted, new Point(100, y));
        return y + formatted.Height;
    }

    private static FormattedText Formatted(string text, double size, Brush brush, bool bold, double width) =>
        new(text, Japanese, FlowDirection.LeftToRight,
            new Typeface(Font, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, brush, 1.0)
        {
            MaxTextWidth = width,
            TextAlignment = TextAlignment.Center
        };

    private static Palette PaletteFor(SnsCardColorThemeKind theme) => theme switch
    {
        SnsCardColorThemeKind.Navy => new(Solid(0x14, 0x21, 0x3D), Solid(0xF5, 0xF0, 0xE1), Solid(0xD4, 0xAF, 0x37), Solid(0xB8, 0xC0, 0xD0)),
        SnsCardColorThemeKind.Kinari => new(Solid(0xF5, 0xEF, 0xE0), Solid(0x3B, 0x2F, 0x2F), Solid(0xB0, 0x8D, 0x57), Solid(0x7A, 0x6E, 0x5D)),
        _ => new(Brushes.White, Solid(0x1B, 0x2A, 0x4A), Solid(0x0E, 0x6E, 0x5C), Solid(0x6B, 0x72, 0x80)),
    };

    private static SolidColorBrush Solid(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
