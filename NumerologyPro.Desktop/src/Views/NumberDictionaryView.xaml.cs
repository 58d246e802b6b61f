/*
 * Code-behind whose constructor only loads the number dictionary page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class NumberDictionaryView
{
    public NumberDictionaryView()
    {
        InitializeComponent();
    }
}
