/*
 * Turns the SVG markup the view models build (the number wheel, the universal calendar) into an image
 * WPF can show: Svg.Skia reads it, SkiaSharp draws it on white at its own size, and the PNG bytes
 * become a frozen BitmapImage. Empty or unreadable markup shows nothing.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Svg.Skia;

namespace NumerologyPro.Desktop.Views;

public sealed class SvgImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string { Length: > 0 } markup) return null;
        using var svg = new SKSvg();
        var picture = svg.FromSvg(markup);
        if (picture is null || picture.CullRect.Width < 1 || picture.CullRect.Height < 1) return null;
        var bounds = picture.CullRect;
        using var bitmap = new SKBitmap((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png.ToArray());
        image.EndInit();
        image.Freeze();
        return image;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
