/*
 * Code-behind whose constructor only loads the mail reading pack page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class MailReadingPackView
{
    public MailReadingPackView()
    {
        InitializeComponent();
    }
}
