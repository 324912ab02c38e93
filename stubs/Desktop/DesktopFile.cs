using QualeNia.Core.Services;

namespace QualeNia.Stubs;

/// <summary>
/// Stands for the operating system's foreground-window and browser-URL APIs. The desktop is the
/// first line of the file in QUALENIA_DESKTOP_FILE (default desktop.txt in the data folder):
/// process, window title, URL and tabs split by '|', separated by tabs. No file or an empty line
/// means no window is in the foreground.
/// </summary>
public sealed class DesktopFile : ICaptureForegroundProvider, ICaptureBrowserInspector
{
    private static readonly HashSet<string> Browsers =
        new(["chrome", "firefox", "msedge", "brave", "opera", "vivaldi"], StringComparer.OrdinalIgnoreCase);

    // The line read for the current foreground; the scan that follows in the same tick reads it.
    private string[] _fields = [];

    private static string FilePath =>
        Environment.GetEnvironmentVariable("QUALENIA_DESKTOP_FILE") is { Length: > 0 } path
            ? path
            : Path.Combine(CoreStorageService.AppDataDirectory, "desktop.txt");

    public CaptureForegroundInfo? GetForeground()
    {
        var line = File.Exists(FilePath) ? File.ReadLines(FilePath).FirstOrDefault() : null;
        if (string.IsNullOrWhiteSpace(line))
            return null;
        _fields = line.Split('\t');
        return new CaptureForegroundInfo(_fields[0], Field(1) ?? string.Empty, false);
    }

    /// <summary>
    /// Only browsers are scanned; a scan succeeds when the line gives a URL.
    /// </summary>
    public CaptureBrowserScanResult? Scan(CaptureForegroundInfo foreground)
    {
        if (!Browsers.Contains(foreground.ProcessName))
            return null;
        var url = Field(2);
        DiagnosticsService.RecordScanResult(foreground.ProcessName, url is not null);
        return new CaptureBrowserScanResult(url is not null, url, Field(3), string.Empty);
    }

    private string? Field(int index) =>
        index < _fields.Length && _fields[index].Length > 0 ? _fields[index] : null;
}
