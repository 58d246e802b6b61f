/*
 * Code-behind whose constructor only loads the fortune page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class FortuneView
{
    public FortuneView()
    {
        InitializeComponent();
    }
}
