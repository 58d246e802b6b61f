/*
 * Code-behind whose constructor only loads the universal calendar page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class UniversalCalendarView
{
    public UniversalCalendarView()
    {
        InitializeComponent();
    }
}
