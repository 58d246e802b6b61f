/*
 * Stand-in for the maker's shared kit (FortuneKit.Wpf, not shipped): the background check that would
 * ask the maker's update server for a newer version and offer it to the user. There is no update
 * server here, so the check never starts and the user is never prompted.
 */
using System.Windows;

namespace FortuneKit.Wpf;

public static class UpdatePrompt
{
    /// <summary>Does nothing: no update server can be asked.</summary>
    public static void StartBackgroundCheck(Window owner, string productId, bool silentWhenCurrent)
    {
    }
}
