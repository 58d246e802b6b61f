/*
 * Code-behind whose constructor only loads the library viewer page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class LibraryViewerView
{
    public LibraryViewerView()
    {
        InitializeComponent();
    }
}
