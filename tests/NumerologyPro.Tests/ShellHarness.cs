// Test helper: App.ConfigureServices's own container (called through reflection), and App itself
// started with command-line arguments, with HOME and NUMEROLOGY_PRO_DATA_DIR pointed at one temporary
// folder so every JSON store, the database and the Documents exports land there.
using System.Reflection;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Presentation.Services;
using FortuneKit.Wpf.Services;
using Microsoft.Extensions.DependencyInjection;
using NumerologyPro.Desktop;
using NumerologyPro.Presentation.ViewModels;
using NumerologyPro.Text.Library;

namespace NumerologyPro.Tests;

/// <summary>Tests that set HOME, NUMEROLOGY_PRO_DATA_DIR or PremiumReadingLibrary.Enabled (App's start sets it) run alone.</summary>
[CollectionDefinition("app", DisableParallelization = true)]
public class AppCollection;

public sealed class ShellHarness : IDisposable
{
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _dataDir = Environment.GetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR");
    private readonly List<App> _apps = [];
    private ServiceProvider? _provider;

    public string Root { get; } = Directory.CreateTempSubdirectory("np-app-").FullName;

    public ShellHarness(bool firstRunDone = true)
    {
        Environment.SetEnvironmentVariable("HOME", Out("home"));
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", Out("data"));
        // GetFolderPath gives "" for a folder that does not exist, as LocalAppData and Documents always do on Windows.
        Directory.CreateDirectory(Out("home/Documents"));
        Directory.CreateDirectory(Out("home/.local/share"));
        if (firstRunDone) new JsonAppStateStore(P("app-state.json")).Save(new AppStateData(true, null));
    }

    /// <summary>The container App.ConfigureServices fills, built on first use.</summary>
    public ServiceProvider Provider => _provider ??= Build();
    public ShellViewModel Shell => Provider.GetRequiredService<ShellViewModel>();
    public WpfConfirmationDialog Confirm => (WpfConfirmationDialog)Provider.GetRequiredService<IConfirmationDialog>();
    public WpfSaveLocationPicker Picker => (WpfSaveLocationPicker)Provider.GetRequiredService<ISaveLocationPicker>();

    /// <summary>A file of the program's own folder (NumerologyAppPlatform.LocalAppDataRoot under this HOME).</summary>
    public string P(string name) => Path.Combine(NumerologyAppPlatform.LocalAppDataRoot, name);
    public string Out(string name) => Path.Combine(Root, name);
    public string Docs(string folder) => Path.Combine(Out("home/Documents"), "NumerologyPro", folder);

    private ServiceProvider Build()
    {
        var services = new ServiceCollection();
        typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [services]);
        var provider = services.BuildServiceProvider();
        ((WpfSaveLocationPicker)provider.GetRequiredService<ISaveLocationPicker>()).Folder = Out("out");
        return provider;
    }

    /// <summary>Starts App with the arguments; gives its exit code (null when it showed its window) and its services.</summary>
    public (int? Code, IServiceProvider Services) Run(params string[] args)
    {
        var app = new App();
        _apps.Add(app);
        var code = app.Start(args);
        return (code, (IServiceProvider)typeof(App).GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!);
    }

    public void Dispose()
    {
        _apps.ForEach(a => a.Exit());
        _provider?.Dispose();
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DATA_DIR", _dataDir);
        PremiumReadingLibrary.Enabled = false;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
