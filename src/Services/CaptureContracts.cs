namespace QualeNia.Core.Services;

/// <summary>
/// The window in the foreground, or null when there is none to record.
/// </summary>
public interface ICaptureForegroundProvider
{
    CaptureForegroundInfo? GetForeground();
}

/// <summary>
/// Reads the URL and tabs of a browser window; null for a process that is not a browser.
/// </summary>
public interface ICaptureBrowserInspector
{
    CaptureBrowserScanResult? Scan(CaptureForegroundInfo foreground);
}

public interface ICaptureDiagnostics
{
    IDisposable BeginTick(long tickId);
    void Breadcrumb(string area, string eventName, string detail);
    void Success(string metric);
    void Failure(string area, string reason, Exception? ex = null);
    void ForegroundSnapshot(CaptureForegroundInfo foreground);
    void BrowserSnapshot(
        string processName,
        string browserVersion,
        CaptureForegroundInfo foreground,
        CaptureBrowserScanResult scan,
        bool usedCacheFallback);
}

public sealed record CaptureForegroundInfo(string ProcessName, string WindowTitle, bool IsMinimized);

public sealed record CaptureBrowserScanResult(bool Success, string? Url, string? Tabs, string BrowserVersion);
