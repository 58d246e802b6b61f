/*
 * Hosts every page of the shell in PageHost and swaps the page whenever the view model's
 * SelectedScreen changes. Pages are built on their first visit and then cached, so each keeps its
 * state across navigation. The Number chart and Glossary screens reuse the Chart and Rule set
 * pages. Requested tab indices for the chart, practice and compatibility pages are stored in
 * fields, applied at once if that page is showing, and applied again each time the page is shown.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using FortuneKit.Wpf;
using FortuneKit.Wpf.Views;
using NumerologyPro.Desktop.Views;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Presentation.ViewModels;

namespace NumerologyPro.Desktop;

public partial class MainWindow
{
    private readonly ShellViewModel _viewModel;
    /// <summary>
    /// Last requested tab indices; they stay 0 until a Request*Tab call sets them and are never
    /// reset afterwards.
    /// </summary>
    private int _practiceTab;
    private int _compatibilityTab;
    private int _chartTab;
    public static bool UsesNativeWpfUi => true;
  public static bool UsesResponsiveWpfLayout => true;

    /// <summary>
    /// One page per cache key, created on first request; entries are never removed.
    /// </summary>
    private readonly Dictionary<AppScreen, FrameworkElement> _views = [];

    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        // PropertyChanged only reports later changes, so the first screen has to be shown here.
        ShowScreen(viewModel.SelectedScreen);
        this.SizeToWorkArea();
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.SelectedScreen))
        {
            ShowScreen(_viewModel.SelectedScreen);
        }
    }

    private void ShowScreen(AppScreen screen)
    {
        var view = ResolveView(screen);
        PageHost.Content = view;

        // The screen first picks tab 0 or 1, then a stored chart tab above 0 overrides it: after
        // RequestChartTab(2), both ChartWorkbench and ChartDetails open on tab 2, while a stored 0 leaves
        // the screen's own choice.
        if (view is ChartView chart)
        {
            chart.SelectTabFor(screen);
            if (_chartTab > 0)
                chart.SelectTab(_chartTab);
        }

        if (view is PracticeView practice)
            practice.SelectTab(_practiceTab);

        if (view is CompatibilityView compatibility)
            compatibility.SelectTab(_compatibilityTab);
    }

    public void RequestChartTab(int index)
    {
        _chartTab = index;
        // If another page is showing, the index just waits in the field until ShowScreen applies
        // it.
        if (PageHost.Content is ChartView chart)
            chart.SelectTab(index);
    }

    public void RequestPracticeTab(int index)
    {
        _practiceTab = index;
        if (PageHost.Content is PracticeView practice)
            practice.SelectTab(index);
    }

    public void RequestCompatibilityTab(int index)
    {
        _compatibilityTab = index;
        if (PageHost.Content is CompatibilityView compatibility)
            compatibility.SelectTab(index);
    }

    private FrameworkElement ResolveView(AppScreen screen)
    {
        // Aliases share one cached page: ChartDetails maps to ChartWorkbench and MasterDataManagement to RuleSetSettings, and
        // ShowScreen still picks the tab from the original screen value.
        var key = screen switch
        {
            AppScreen.ChartDetails => AppScreen.ChartWorkbench,
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
            _ => screen
        };

        if (_views.TryGetValue(key, out var existing))
            return existing;

        // An unmapped screen gets a fresh DashboardView cached under its own key, separate from
        // the Dashboard screen's instance.
        FrameworkElement view = key switch
        {
            AppScreen.FirstRunDiagnostics => new FirstRunView(),
            AppScreen.ManualActivation => new ActivationView(),
            AppScreen.Dashboard => new DashboardView(),
            AppScreen.CustomerManagement => new CustomersView(),
            AppScreen.IntakeExecution => new IntakeView(),
            AppScreen.ChartWorkbench => new ChartView(),
            AppScreen.FortuneCycles => new FortuneView(),
            AppScreen.RuleSetComparison => new ComparisonView(),
            AppScreen.Compatibility => new CompatibilityView(),
            AppScreen.ReadingTextEditor => new EditorView(),
            AppScreen.PdfReport => new PdfView(),
            AppScreen.ReportStudio => new ReportStudioView(),
            AppScreen.UniversalCalendar => new UniversalCalendarView(),
            AppScreen.LiveCockpit => new LiveCockpitView(),
            AppScreen.MailReadingPack => new MailReadingPackView(),
            AppScreen.PresentationMode => new PresentationModeView(),
            AppScreen.LibraryViewer => new LibraryViewerView(),
            AppScreen.RuleSetSettings => new RuleSetView(),
            AppScreen.Practice => new PracticeView(),
            AppScreen.Naming => new NamingView(),
            AppScreen.TalkScript => new TalkScriptView(),
            AppScreen.NumberDictionary => new NumberDictionaryView(),
            AppScreen.Learning => new LearningView(),
            AppScreen.AiAssistant => new AiAssistantView(),
            AppScreen.SocialPost => new SocialPostView(),
            AppScreen.Settings => new SettingsView(),
            _ => new DashboardView()
        };

        _views[key] = view;
        return view;
    }

    public void RenderToPng(string outputPath, double width = 1600d, double height = 920d) => ShellWindowHelpers.RenderToPng(this, outputPath, width, height);
}
