/*
 * Code-behind whose constructor only loads the PDF report page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class PdfView
{
    public PdfView()
    {
        InitializeComponent();
    }
}
