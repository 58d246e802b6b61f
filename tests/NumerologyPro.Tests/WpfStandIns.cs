/*
 * Test-side stand-in for what App.xaml.cs (linked into the tests) touches of WPF, of the kit's WPF
 * part and of the desktop part's windows, so that App itself runs here on net10.0: Application with
 * OnStartup/OnExit/Shutdown (Start runs OnStartup with arguments and gives the exit code), the event
 * arguments, Color, FortuneSkin, the accent colour manager, the model download and update prompts,
 * the two dialogs (their answers set by the test), MainWindow (records the tabs and the render App
 * asks for) and the SNS card image exporter, whose images stay WPF-only. None of it draws anything.
 */
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using NumerologyPro.Application.Operations;
using NumerologyPro.Presentation.ViewModels;

namespace System.Windows
{
    public class Application
    {
        public int? ExitCode { get; private set; }

        /// <summary>Runs OnStartup as WPF would; null when App went on to show its window.</summary>
        public int? Start(params string[] args)
        {
            OnStartup(new StartupEventArgs(args));
            return ExitCode;
        }

        public void Exit() => OnExit(new ExitEventArgs());
        public void Shutdown(int exitCode) => ExitCode = exitCode;
        protected virtual void OnStartup(StartupEventArgs e) { }
        protected virtual void OnExit(ExitEventArgs e) { }
    }

    public class StartupEventArgs(string[] args) : EventArgs
    {
        public string[] Args { get; } = args;
    }

    public class ExitEventArgs : EventArgs;
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(r, g, b);
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Light }

    public static class ApplicationAccentColorManager
    {
        public static void Apply(System.Windows.Media.Color accent, ApplicationTheme theme, bool glass, bool updateAccents) { }
    }
}

namespace FortuneKit.Wpf
{
    public static class FortuneSkin
    {
        public static bool IsActive { get; private set; }
        public static void Apply(System.Windows.Application application) => IsActive = true;
    }

    public static class ModelDownloadDialog
    {
        public static bool EnsureModel(LocalAiOptions options) => false;
    }

    public static class UpdatePrompt
    {
        public static void StartBackgroundCheck(NumerologyPro.Desktop.MainWindow owner, string productId, bool silentWhenCurrent) { }
    }
}

namespace FortuneKit.Wpf.Services
{
    public sealed class WpfConfirmationDialog : IConfirmationDialog
    {
        public bool Answer { get; set; } = true;
        public List<string> Asked { get; } = [];
        public bool Confirm(string title, string message) { Asked.Add(title); return Answer; }
    }

    public sealed class WpfSaveLocationPicker : ISaveLocationPicker
    {
        public string? Folder { get; set; }
        public List<string> Asked { get; } = [];
        public string? PickFolder(string title, string? initialFolder) { Asked.Add(title); return Folder; }
    }
}

namespace NumerologyPro.Desktop
{
    public sealed class MainWindow(ShellViewModel viewModel)
    {
        public ShellViewModel ViewModel { get; } = viewModel;
        public bool Shown { get; private set; }
        public (int Practice, int Compatibility, int Chart) Tabs;
        public (string Path, double Width, double Height)? Rendered { get; private set; }

        public void Show() => Shown = true;
        public void RequestPracticeTab(int index) => Tabs.Practice = index;
        public void RequestCompatibilityTab(int index) => Tabs.Compatibility = index;
        public void RequestChartTab(int index) => Tabs.Chart = index;
        public void RenderToPng(string outputPath, double width, double height) => Rendered = (outputPath, width, height);
    }
}

namespace NumerologyPro.Desktop.Rendering
{
    public sealed class SnsCardImageExporter : ISnsCardImageExporter
    {
        public SnsCardExportResult Export(SnsCardExportRequest request) => new("", request.Date, "SNS画像はWPFでのみ描画できます。");
        public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request) => [Export(request)];
    }
}
