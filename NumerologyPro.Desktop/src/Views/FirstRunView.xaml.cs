/*
 * Code-behind whose constructor only loads the first-run page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class FirstRunView
{
    public FirstRunView()
    {
        InitializeComponent();
    }
}
