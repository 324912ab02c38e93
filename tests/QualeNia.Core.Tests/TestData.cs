using QualeNia.Core.Services;
using QualeNia.Core.ViewModels;

namespace QualeNia.Core.Tests;

/// <summary>
/// Points the data folder (LocalApplicationData, through XDG_DATA_HOME) at a fresh temp folder and
/// initializes diagnostics with the app's own log, as the start does.
/// </summary>
public static class TestData
{
    public static string UseTempDataFolder()
    {
        var root = Directory.CreateTempSubdirectory("qualenia-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        DiagnosticsService.Initialize(ViewModelLog.Warn, ViewModelLog.Error,
            () => ViewModelLog.LatestLogFilePath, ViewModelLog.ReadLatestLogFile);
        return CoreStorageService.AppDataDirectory;
    }
}
