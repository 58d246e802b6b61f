/*
 * Code-behind whose constructor only loads the rule set page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class RuleSetView
{
    public RuleSetView()
    {
        InitializeComponent();
    }
}
