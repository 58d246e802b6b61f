/*
 * Code-behind for the compatibility page; SelectTab clamps any index into the tab range, so 99
 * selects the last tab.
 */
using System;
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class CompatibilityView
{
    public CompatibilityView()
    {
        InitializeComponent();
    }

    public void SelectTab(int index) => CompatTabs.SelectedIndex = Math.Clamp(index, 0, CompatTabs.Items.Count - 1);
}
