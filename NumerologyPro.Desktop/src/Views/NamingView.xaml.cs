/*
 * Code-behind whose constructor only loads the naming page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class NamingView
{
    public NamingView()
    {
        InitializeComponent();
    }
}
