/*
 * Code-behind whose constructor only loads the report studio page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class ReportStudioView
{
    public ReportStudioView()
    {
        InitializeComponent();
    }
}
