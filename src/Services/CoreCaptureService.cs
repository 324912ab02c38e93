using QualeNia.Core.Models;

namespace QualeNia.Core.Services;

/// <summary>
/// Polls the foreground window every <see cref="PollIntervalMs"/> and records one activity event
/// per tick. The tick counter and the last good browser scan are kept across Stop and Start.
/// </summary>
public sealed class CoreCaptureService
{
    public const int PollIntervalMs = 5000;

    readonly Func<ActivityEvent, Task> _saveEvent;
    readonly Action<ActivityEvent> _onEventCoalesced;
    readonly Action<Exception> _onError;
    readonly ICaptureForegroundProvider _foreground;
    readonly ICaptureBrowserInspector _browser;
    readonly ICaptureDiagnostics _diagnostics;

    readonly object _gate = new();
    CancellationTokenSource? _cts;
    long _tickCount;

    // The last successful scan and the window it was taken of.
    CaptureBrowserScanResult? _lastGoodScan;
    CaptureForegroundInfo? _lastGoodWindow;

    public CoreCaptureService(
        Func<ActivityEvent, Task> saveEvent,
        Action<ActivityEvent> onEventCoalesced,
        Action<Exception> onError,
        ICaptureForegroundProvider foreground,
        ICaptureBrowserInspector browser,
        ICaptureDiagnostics diagnostics)
    {
        _saveEvent = saveEvent;
        _onEventCoalesced = onEventCoalesced;
        _onError = onError;
        _foreground = foreground;
        _browser = browser;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Starts polling in the background; the first tick runs right away. Does nothing while
    /// polling is already running.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_cts is not null)
                return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => PollAsync(token));
        }
    }

    /// <summary>
    /// Ends polling. Returns without waiting for a tick that is still running.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_cts is null)
                return;
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
    }

    async Task PollAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await TickAsync(Interlocked.Increment(ref _tickCount)).ConfigureAwait(false);
            try
            {
                await Task.Delay(PollIntervalMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    async Task TickAsync(long tickId)
    {
        try
        {
            using var scope = _diagnostics.BeginTick(tickId);

            var fg = _foreground.GetForeground();
            if (fg is null)
                return;
            _diagnostics.ForegroundSnapshot(fg);

            var scan = _browser.Scan(fg);
            CaptureBrowserScanResult? scanUsed = null;
            if (scan is not null)
            {
                scanUsed = scan;
                bool usedCacheFallback = false;
                if (scan.Success)
                {
                    _lastGoodScan = scan;
                    _lastGoodWindow = fg;
                }
                else if (_lastGoodScan is not null && _lastGoodWindow is not null
                         && string.Equals(fg.ProcessName, _lastGoodWindow.ProcessName, StringComparison.Ordinal)
                         && string.Equals(fg.WindowTitle, _lastGoodWindow.WindowTitle, StringComparison.Ordinal))
                {
                    // A failed scan of the same window keeps the URL and tabs read last time.
                    scanUsed = _lastGoodScan;
                    usedCacheFallback = true;
                }

                _diagnostics.BrowserSnapshot(fg.ProcessName, scan.BrowserVersion, fg, scanUsed, usedCacheFallback);
            }

            // URL and tabs come only from a successful scan; a failed one without a fallback
            // records the window alone.
            var usable = scanUsed is { Success: true } ? scanUsed : null;
            var ev = new ActivityEvent
            {
                Timestamp = DateTime.UtcNow,
                ProcessName = fg.ProcessName,
                WindowTitle = fg.WindowTitle,
                Url = usable?.Url,
                Tabs = usable?.Tabs,
                IsMinimized = fg.IsMinimized,
            };

            await _saveEvent(ev).ConfigureAwait(false);
            _diagnostics.Success("capture");
            _onEventCoalesced(ev);
        }
        catch (Exception ex)
        {
            // A failed tick is reported and the next one runs on schedule.
            _diagnostics.Failure("capture", "tick failed", ex);
            _onError(ex);
        }
    }
}
