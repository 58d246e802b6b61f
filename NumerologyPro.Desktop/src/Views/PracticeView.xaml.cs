/*
 * Code-behind for the practice page; SelectTab clamps any index into the tab range (0 appointments
 * and revenue, 1 lucky days and event dates, 2 tools).
 */
using System;
using System.Windows.Controls;

namespace NumerologyPro.Desktop.Views;

public partial class PracticeView
{
    public PracticeView()
    {
        InitializeComponent();
    }

    public void SelectTab(int index) => PracticeTabs.SelectedIndex = Math.Clamp(index, 0, PracticeTabs.Items.Count - 1);
}
