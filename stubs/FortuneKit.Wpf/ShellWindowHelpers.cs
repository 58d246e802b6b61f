/*
 * Stand-in for the maker's shared kit (FortuneKit.Wpf, not shipped): helpers for a product's main
 * window: sizing it to the screen's work area, and rendering it to a PNG without showing it (App's
 * --render-ui mode).
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FortuneKit.Wpf;

public static class ShellWindowHelpers
{
    /// <summary>Up to 1600×960, at most 92 % of the work area, centred in it.</summary>
    public static void SizeToWorkArea(this Window window)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(1600, area.Width * 0.92);
        window.Height = Math.Min(960, area.Height * 0.92);
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }

    /// <summary>
    /// Lays the window's content out at width×height (96 dpi) and writes it as a PNG to outputPath,
    /// creating the folder. The window need not be shown: its content inherits its DataContext.
    /// </summary>
    public static void RenderToPng(Window window, string outputPath, double width, double height)
    {
        var visual = window.Content as FrameworkElement ?? throw new InvalidOperationException("The window has no content to render.");
        window.Width = width;
        window.Height = height;
        visual.Measure(new Size(width, height));
        visual.Arrange(new Rect(0, 0, width, height));
        visual.UpdateLayout();

        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
        var background = new DrawingVisual();
        using (var dc = background.RenderOpen())
        {
            dc.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(0, 0, width, height));
        }
        bitmap.Render(background);
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var fullPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        using var stream = File.Create(fullPath);
        encoder.Save(stream);
    }
}
