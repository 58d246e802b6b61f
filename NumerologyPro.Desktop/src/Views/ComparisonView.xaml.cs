/*
 * Code-behind whose constructor only loads the comparison page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class ComparisonView
{
    public ComparisonView()
    {
        InitializeComponent();
    }
}
