/*
 * Stand-in for the maker's shared kit (FortuneKit.Wpf, not shipped): the kit's skin, which would merge
 * its styled control themes into the application. Those themes are not shipped, so Apply only sets
 * the shared page font (Japanese UI fonts first) as an application resource and marks the skin as
 * active, so App goes on to apply the accent colour; the controls keep WPF's own look.
 */
using System.Windows;
using System.Windows.Media;

namespace FortuneKit.Wpf;

public static class FortuneSkin
{
    /// <summary>True once Apply has run.</summary>
    public static bool IsActive { get; private set; }

    /// <summary>Puts "FortuneSkin.FontFamily" into the application's resources.</summary>
    public static void Apply(System.Windows.Application application)
    {
        application.Resources["FortuneSkin.FontFamily"] = new FontFamily("Yu Gothic UI, Meiryo UI, Segoe UI");
        IsActive = true;
    }
}
