/*
 * Stand-in for WPF-UI (Wpf.Ui, not served by the registry): the accent colour manager App calls once
 * at start-up. It puts the accent colour and a brush of it into the Application's resources under
 * WPF-UI's keys, so views can take {DynamicResource SystemAccentColorBrush}; the themes, glass
 * colours and control styles of the real library are not here.
 */
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>アプリ全体の配色テーマ。</summary>
public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light,
    HighContrast
}

public static class ApplicationAccentColorManager
{
    /// <summary>The accent last applied.</summary>
    public static Color SystemAccent { get; private set; } = Colors.SteelBlue;

    /// <summary>
    /// Stores the accent in Application.Current's resources (SystemAccentColor, SystemAccentColorBrush);
    /// on a dark theme the colour is lightened by a quarter so text on it stays legible. The glass
    /// and accent-refresh flags of the real library have nothing to act on here.
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light,
        bool systemGlassColor = false, bool updateAccents = true)
    {
        var accent = applicationTheme == ApplicationTheme.Dark
            ? Color.FromRgb(Lighten(systemAccent.R), Lighten(systemAccent.G), Lighten(systemAccent.B))
            : systemAccent;
        SystemAccent = accent;
        if (System.Windows.Application.Current is not { } app) return;
        app.Resources["SystemAccentColor"] = accent;
        var brush = new SolidColorBrush(accent);
        brush.Freeze();
        app.Resources["SystemAccentColorBrush"] = brush;
    }

    private static byte Lighten(byte value) => (byte)(value + (255 - value) / 4);
}
