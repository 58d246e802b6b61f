/*
 * Code-behind whose constructor only loads the editor page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class EditorView
{
    public EditorView()
    {
        InitializeComponent();
    }
}
