/*
 * Stand-in for the maker's shared kit (FortuneKit.Wpf, not shipped): code-behind of the shared settings
 * screen, which binds to FortuneShellViewModelBase's members; the constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace FortuneKit.Wpf.Views;

public partial class SettingsView
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
