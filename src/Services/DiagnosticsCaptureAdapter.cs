/*
 * Implements ICaptureDiagnostics by passing each call unchanged to the matching static
 * DiagnosticsService method, so all diagnostic state stays in that static class.
 */
using QualeNia.Core.Models;
using System.Runtime.Versioning;

namespace QualeNia.Core.Services;

public sealed class DiagnosticsCaptureAdapter : ICaptureDiagnostics
{
    public IDisposable BeginTick(long tickId)
    {
        return DiagnosticsService.BeginCaptureTickScope(tickId);
    }

    public void Breadcrumb(string area, string eventName, string detail)
    {
        DiagnosticsService.RecordBreadcrumb(area, eventName, detail);
    }

    public void Success(string metric)
    {
        DiagnosticsService.RecordSuccess(metric);
    }

    /// <summary>
    /// The reason argument becomes the service's stage, which decides whether a failure without an
    /// exception is reported at all; detail is left null, so the message falls back to the
    /// exception text or "(no detail)".
    /// </summary>
    public void Failure(string area, string reason, Exception? ex = null)
    {
        DiagnosticsService.RecordFailure(area, reason, ex);
    }

    public void ForegroundSnapshot(CaptureForegroundInfo foreground)
    {
        DiagnosticsService.RecordForegroundSnapshot(foreground);
    }

    public void BrowserSnapshot(
        string processName,
        string browserVersion,
        CaptureForegroundInfo foreground,
        CaptureBrowserScanResult scan,
        bool usedCacheFallback)
    {
        DiagnosticsService.RecordBrowserSnapshot(
            processName,
            browserVersion,
            foreground,
            scan,
            usedCacheFallback);
    }
}
