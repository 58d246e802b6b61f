/*
 * Code-behind whose constructor only loads the customer list's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class CustomersView
{
    public CustomersView()
    {
        InitializeComponent();
    }
}
