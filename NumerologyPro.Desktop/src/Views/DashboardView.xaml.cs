/*
 * Code-behind whose constructor only loads the dashboard's XAML-defined layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class DashboardView
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
