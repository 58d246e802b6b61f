/*
 * Code-behind whose constructor only loads the intake page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class IntakeView
{
    public IntakeView()
    {
        InitializeComponent();
    }
}
