/*
 * Code-behind whose constructor only loads the presentation page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class PresentationModeView
{
    public PresentationModeView()
    {
        InitializeComponent();
    }
}
