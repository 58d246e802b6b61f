/*
 * Code-behind for the live cockpit page: while the page is shown, a one-second timer asks the
 * cockpit view model to refresh its elapsed-time label (the view model's stopwatch only counts).
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using NumerologyPro.Presentation.ViewModels;

namespace NumerologyPro.Desktop.Views;

public partial class LiveCockpitView
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public LiveCockpitView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => (DataContext as ShellViewModel)?.LiveCockpit.Tick();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }
}
