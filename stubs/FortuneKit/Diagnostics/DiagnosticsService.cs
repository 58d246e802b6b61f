/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the first-run check of this
 * machine: operating system, .NET runtime, free space where the database lives, and whether that
 * folder can be written. The probe reads the real machine; the service turns its readings into
 * checks; the use case remembers a first run that passed them all.
 */
using System.Runtime.InteropServices;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Sqlite;

namespace FortuneKit.Diagnostics;

/// <summary>One line of the diagnostics screen.</summary>
public sealed record DiagnosticCheck(string Name, bool Passed, string Detail);

public sealed record DiagnosticsReport(IReadOnlyList<DiagnosticCheck> Checks)
{
    public bool AllPassed => Checks.All(c => c.Passed);
}

public interface IEnvironmentProbe
{
    string ProductName { get; }

    string OperatingSystem { get; }

    string Runtime { get; }

    /// <summary>Free bytes on the volume holding the path, or null when it cannot be read.</summary>
    long? GetFreeDiskBytes(string path);

    /// <summary>Creates the folder and writes and deletes a file in it; null on success, else the error.</summary>
    string? TryWrite(string directory);
}

public sealed class SystemEnvironmentProbe(string productName) : IEnvironmentProbe
{
    public string ProductName => productName;

    public string OperatingSystem => $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";

    public string Runtime => $"{RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})";

    public long? GetFreeDiskBytes(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .MaxBy(d => d.RootDirectory.FullName.Length)?.AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public string? TryWrite(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, $".{productName}-write-check-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(file, productName);
            File.Delete(file);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }
}

public interface IDiagnosticsService
{
    DiagnosticsReport Run();
}

public sealed class DiagnosticsService(IEnvironmentProbe probe, SqliteDataOptions dataOptions) : IDiagnosticsService
{
    /// <summary>Less free space than this on the data volume fails the disk check.</summary>
    public const long MinimumFreeBytes = 200L * 1024 * 1024;

    public DiagnosticsReport Run()
    {
        var dataDirectory = Path.GetDirectoryName(Path.GetFullPath(dataOptions.DatabasePath))!;
        var writeError = probe.TryWrite(dataDirectory);
        var free = writeError is null ? probe.GetFreeDiskBytes(dataDirectory) : null;
        return new DiagnosticsReport(
        [
            new("OS", true, probe.OperatingSystem),
            new(".NET ランタイム", Environment.Version.Major >= 10, probe.Runtime),
            new("空き容量", free >= MinimumFreeBytes,
                free is { } bytes ? $"{bytes / (1024 * 1024):N0} MB（必要: {MinimumFreeBytes / (1024 * 1024)} MB 以上）" : "空き容量を読み取れません。"),
            new("データフォルダ", writeError is null,
                writeError is null ? $"書き込みできます: {dataDirectory}" : $"書き込みできません: {dataDirectory}（{writeError}）"),
        ]);
    }
}

public sealed class RunFirstDiagnosticsUseCase(IDiagnosticsService diagnostics, IAppStateStore appState)
{
    /// <summary>Runs the checks; a run that passes them all ends the first-run step.</summary>
    public DiagnosticsReport Execute()
    {
        var report = diagnostics.Run();
        if (report.AllPassed)
        {
            appState.Save(appState.Load() with { FirstRunCompleted = true });
        }

        return report;
    }
}
