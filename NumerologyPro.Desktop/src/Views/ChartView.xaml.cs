/*
 * Opens the chart page on a requested tab, clamping the index to the existing tabs and sending
 * non-premium users from the number wheel tab to tab 0.
 */
using System;
using System.Windows.Controls;
using NumerologyPro.Presentation.Navigation;

namespace NumerologyPro.Desktop.Views;

public partial class ChartView
{
    private const int PremiumNumberWheelTabIndex = 3;

    public ChartView()
    {
        InitializeComponent();
    }

    public void SelectTabFor(AppScreen screen)
        => ChartTabs.SelectedIndex = ResolveIndex(screen == AppScreen.ChartDetails ? 1 : 0);

    public void SelectTab(int index) => ChartTabs.SelectedIndex = ResolveIndex(index);

    /// <summary>
    /// E.g. index 9 clamps to 3 when 3 is the last index, and 3 then becomes 0 unless
    /// AppEdition.IsPremium is true.
    /// </summary>
    private int ResolveIndex(int index)
    {
        var clamped = Math.Clamp(index, 0, ChartTabs.Items.Count - 1);
        return clamped == PremiumNumberWheelTabIndex && !AppEdition.IsPremium ? 0 : clamped;
    }
}
