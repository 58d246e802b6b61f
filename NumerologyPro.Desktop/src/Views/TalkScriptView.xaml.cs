/*
 * Code-behind whose constructor only loads the talk script page's XAML layout.
 */
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class TalkScriptView
{
    public TalkScriptView()
    {
        InitializeComponent();
    }
}
