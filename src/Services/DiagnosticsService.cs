/*
 * Turns capture diagnostics into calls on logging delegates supplied by Initialize. Failures
 * become errors or once-only warnings, and scan outcomes are counted per browser. A support log
 * joins a header of version, OS and scan statistics with the latest log file's text. All state is
 * static and shared: the delegates, a set of already-reported keys, and the scan counters, held in
 * concurrent collections and Interlocked counts for callers on several threads.
 */
using QualeNia.Core.Models;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace QualeNia.Core.Services;

public static class DiagnosticsService
{
    /// <summary>
    /// Until Initialize replaces them, these delegates throw InvalidOperationException, so any path
    /// that warns, logs an error or reads the log file throws before initialization.
    /// </summary>
    private static Action<string> _warn = _ => throw NotInitialized();
    private static Action<string, Exception> _error = (_, _) => throw NotInitialized();
    private static Func<string?> _tryGetLatestLogFilePath = () => throw NotInitialized();
    private static Func<string> _tryReadLatestLogFile = () => throw NotInitialized();
    /// <summary>
    /// Keys already reported; while a key is present, further warnings with it are suppressed, and
    /// the byte value is unused.
    /// </summary>
    private static ConcurrentDictionary<string, byte> _emittedKeys = new();
    private static ConcurrentDictionary<string, ScanCounter> _scanCountersByBrowser = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Regex _digitRunRegex = new(@"\d+", RegexOptions.Compiled);

    private sealed class NoopScope : IDisposable
    {
        public static readonly NoopScope Instance = new();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The counts are updated only through Interlocked, so concurrent scans of the same browser do
    /// not lose increments.
    /// </summary>
    private sealed class ScanCounter
    {
        private long _ok;
        private long _fail;

        public long Ok => Interlocked.Read(ref _ok);

        public long Fail => Interlocked.Read(ref _fail);

        public void IncrementOk()
        {
            Interlocked.Increment(ref _ok);
        }

        public void IncrementFail()
        {
            Interlocked.Increment(ref _fail);
        }
    }

    private static InvalidOperationException NotInitialized()
    {
        return new InvalidOperationException("DiagnosticsService is not initialized.");
    }

    /// <summary>
    /// Every argument must be non-null, and a null one throws before any state changes; replacing
    /// both dictionaries means a repeat call also clears earlier deduplication and scan statistics.
    /// </summary>
    public static void Initialize(
        Action<string> warn,
        Action<string, Exception> error,
        Func<string?> tryGetLatestLogFilePath,
        Func<string> tryReadLatestLogFile)
    {
        ArgumentNullException.ThrowIfNull(warn);
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(tryGetLatestLogFilePath);
        ArgumentNullException.ThrowIfNull(tryReadLatestLogFile);

        _warn = warn;
        _error = error;
        _tryGetLatestLogFilePath = tryGetLatestLogFilePath;
        _tryReadLatestLogFile = tryReadLatestLogFile;
        _emittedKeys = new ConcurrentDictionary<string, byte>();
        _scanCountersByBrowser = new ConcurrentDictionary<string, ScanCounter>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// TryAdd succeeds only for the first caller with a given key, even under concurrency, which
    /// gives once-only reporting.
    /// </summary>
    private static bool TryReserveKey(string key)
    {
        return _emittedKeys.TryAdd(key, 0);
    }

    public static IDisposable BeginCaptureTickScope(long tickId)
    {
        return NoopScope.Instance;
    }

    public static void RecordSuccess(string component)
    {
    }

    public static void RecordScanResult(string browser, bool success)
    {
        if (string.IsNullOrWhiteSpace(browser))
        {
            return;
        }

        // Blank names were rejected above; GetOrAdd creates the counter the first time a browser
        // name is seen, matching names case-insensitively.
        var counter = _scanCountersByBrowser.GetOrAdd(browser, static _ => new ScanCounter());
        if (success)
        {
            counter.IncrementOk();
        }
        else
        {
            counter.IncrementFail();
        }
    }

    public static ScanStatsSnapshot GetScanStatsSnapshot()
    {
        // Totals are summed from this same list, so they agree with the rows: chrome 3 ok 1 fail
        // plus edge 2 ok 0 fail gives 5 ok and 1 fail.
        var per = _scanCountersByBrowser
            .Select(static kvp => new BrowserScanStat(kvp.Key, kvp.Value.Ok, kvp.Value.Fail))
            .OrderBy(static b => b.Browser, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var totalOk = per.Sum(static b => b.Ok);
        var totalFail = per.Sum(static b => b.Fail);
        return new ScanStatsSnapshot(totalOk, totalFail, per);
    }

    public static void RecordBreadcrumb(string component, string stage, string detail)
    {
    }

    public static void RecordForegroundSnapshot(CaptureForegroundInfo foreground)
    {
    }

    public static void RecordBrowserSnapshot(
        string browser,
        string browserVersion,
        CaptureForegroundInfo foreground,
        CaptureBrowserScanResult scan,
        bool usedCachedResult)
    {
    }

    public static void RecordFailure(string component, string stage, Exception ex = null, string detail = null)
    {
        var normalizedDetail = detail ?? ex?.Message ?? "(no detail)";

        // Without an exception, only stages containing RecoverWindow or UserInterface, in any
        // letter case, are reported; other exception-less failures are dropped.
        if (ex == null &&
            !stage.Contains("RecoverWindow", StringComparison.OrdinalIgnoreCase) &&
            !stage.Contains("UserInterface", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var message = $"[FAIL] {component}:{stage} — {normalizedDetail}";

        // Failures carrying an exception always go to the error sink and are never deduplicated.
        if (ex != null)
        {
            _error(message, ex);
            return;
        }

        // Repeating failures differ only in numbers; collapse them so each warning is written once
        var key = $"FAIL:{component}:{stage}:{_digitRunRegex.Replace(detail ?? string.Empty, "#")}";
        if (!TryReserveKey(key))
        {
            return;
        }

        _warn(message);
    }

    public static void RecordMissingUiComponent(string browser, string component, nint handle, string detail = null)
    {
        // The handle is not part of the key and digits in detail are not collapsed, so the same
        // browser, component and detail is warned once whatever the handle.
        var key = $"UI:{browser}:{component}:{detail ?? string.Empty}";
        if (TryReserveKey(key))
        {
            var normalized = string.IsNullOrWhiteSpace(detail)
                ? string.Empty
                : " (" + detail + ")";
            _warn(
                $"[FAIL] UserInterface (browser={browser}): {component} — GetDirectUIComponent returned HWND(0), handle=0x{handle:X}{normalized}");
        }
    }

    public static string BuildSupportLog()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? "1.0.0";
        var stats = FormatScanStatsForHeader();
        var nl = Environment.NewLine;
        var parts = new string[7];
        parts[0] = "=== QualeNia Support Diagnostics ===";
        parts[1] = $"Local Time: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}";
        parts[2] = "Version: " + version;
        parts[3] = $"OS: {Environment.OSVersion}";
        parts[4] = "Latest Log File: " + (_tryGetLatestLogFilePath() ?? "(latest log file)");
        parts[5] = stats;
        parts[6] = string.Empty;
        // The empty last part makes the joined header end with a newline, so the log file text
        // starts on its own line.
        var s = string.Join(nl, parts);
        var tail = _tryReadLatestLogFile() ?? "(无法读取最新日志文件)";
        return s + tail;
    }

    private static string FormatScanStatsForHeader()
    {
        var snap = GetScanStatsSnapshot();
        // With no recorded scans the header gets a single no-samples line instead of a percentage.
        if (snap.Total == 0L)
        {
            return "扫描统计: 暂无样本（尚未执行扫描或尚未产生结果）";
        }

        var sb = new StringBuilder();
        sb.Append($"扫描统计: 总成功率 {snap.SuccessPercent}% ({snap.TotalOk}/{snap.Total})");
        // The per-browser breakdown appears only when more than one browser has counts; with one
        // it would repeat the total.
        if (snap.PerBrowser.Count > 1)
        {
            sb.Append(Environment.NewLine);
            sb.Append("扫描统计（按浏览器进程）:");
            foreach (var b in snap.PerBrowser)
            {
                sb.Append(Environment.NewLine);
                sb.Append($"  - {b.Browser}: {b.SuccessPercent}% ({b.Ok}/{b.Total})");
            }
        }

        return sb.ToString();
    }
}
