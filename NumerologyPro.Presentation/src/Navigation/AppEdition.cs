/*
 * Fixes the running edition once and exposes yes-or-no checks on it.
 */
using System.Resources;

namespace NumerologyPro.Presentation.Navigation;

public static class AppEdition
{
    /// <summary>
    /// Get-only and set once at type start-up, so with Premium here IsPremium and IsProLevel are
    /// true and the other checks false.
    /// </summary>
    public static FortuneEditionKind Kind { get; } = FortuneEditionKind.Premium;
    public static bool IsPro => Kind == FortuneEditionKind.Pro;
    public static bool IsStandard => Kind == FortuneEditionKind.Standard;
    public static bool IsLearning => Kind == FortuneEditionKind.Learning;
    public static bool IsTrial => Kind == FortuneEditionKind.Trial;
    public static bool IsPremium => Kind == FortuneEditionKind.Premium;
    public static bool IsProLevel => IsPro || IsPremium;
}
