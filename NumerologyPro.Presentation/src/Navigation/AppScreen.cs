/*
 * Defines a navigation entry record and the rule that limits specialist screens to Premium.
 */

namespace NumerologyPro.Presentation.Navigation;

public sealed record NavItem(AppScreen Screen, string Label, string Glyph);

public static class AppScreenPolicy
{
    public static readonly IReadOnlySet<AppScreen> PremiumOnlyScreens = new HashSet<AppScreen>
    {
        AppScreen.ReportStudio,
        AppScreen.UniversalCalendar,
        AppScreen.LiveCockpit,
        AppScreen.MailReadingPack,
        AppScreen.PresentationMode,
        AppScreen.LibraryViewer
    };

    /// <summary>
    /// Premium allows every screen; other editions lose only the six listed, so under Standard
    /// LiveCockpit gives false.
    /// </summary>
    public static bool IsAllowed(AppScreen screen) => AppEdition.IsPremium || !PremiumOnlyScreens.Contains(screen);
}
