using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Input;
using QualeNia.Core.Models;
using QualeNia.Core.Services;
using QualeNia.Core.ViewModels;

namespace QualeNia.Core.Tests;

/// <summary>
/// The main view model as the start joins it, with scripted prompts: answers are queued or set by
/// the test, and what the view model shows or asks for is recorded.
/// </summary>
public sealed class TestViewModel(ILicenseStore store, TestUpdateService updates, TestDesktop desktop)
    : MainViewModelBase<TimelineSession>(_ => store, desktop, desktop, new InlineDispatcher(),
        updates, (_, _) => new IdleTimer(), UpdateCoordinator.Messages.UpdateDownloadedWillInstallOnExit)
{
    public TestDesktop Desktop { get; } = desktop;
    public Queue<string?> LicenseKeys { get; } = new();
    public string? CsvPath { get; set; }
    public Func<Dictionary<string, AppCategory>, Dictionary<string, AppCategory>, bool, CategoryConfigResult?> Categories { get; set; } = (_, _, _) => null;
    public bool InstallNow { get; set; }
    public List<(string Title, string Message)> Messages { get; } = new();
    public int ExitRequests { get; private set; }
    public string? SupportLog { get; private set; }

    public Task RefreshAsync() => RefreshTimelineAsync();
    public Task DrainCaptureAsync() => DrainAndStopCaptureAsync();

    protected override TimelineSession CreateSessionItem(TimelineSession session) => session;
    protected override Task<string?> PromptLicenseKeyAsync() => Task.FromResult(LicenseKeys.Dequeue());
    protected override Task<string?> PickCsvSaveFileAsync(string suggestedFileName) => Task.FromResult(CsvPath);
    protected override Task<bool> PromptUpdateDownloadedAsync(string version) => Task.FromResult(InstallNow);
    protected override void RequestExitForMandatoryInstall() => ExitRequests++;
    protected override (string title, string message) GetSecureStorageFailureMessage() => ("store", "unavailable");

    protected override Task<CategoryConfigResult?> PromptCategoryConfigAsync(Dictionary<string, AppCategory> currentDomainRules,
        Dictionary<string, AppCategory> currentProcessRules, bool isReadOnly) =>
        Task.FromResult(Categories(currentDomainRules, currentProcessRules, isReadOnly));

    protected override Task ShowMessageAsync(string title, string message)
    {
        Messages.Add((title, message));
        return Task.CompletedTask;
    }

    // The start prints the support log; here it is kept for the test to read.
    protected override Task OpenDiagnosticsAsync()
    {
        SupportLog = DiagnosticsService.BuildSupportLog();
        return Task.CompletedTask;
    }

    protected override Task DispatchToUiAsync(Action callback)
    {
        callback();
        return Task.CompletedTask;
    }
}

public sealed class InlineDispatcher : IUiDispatcher
{
    public void Post(Action action) => action();
}

/// <summary>
/// Never ticks: tests refresh and check directly instead of waiting on the 60 s and 6 h timers.
/// </summary>
public sealed class IdleTimer : IPeriodicTimer
{
    public void Start() { }
    public void Dispose() { }
}

/// <summary>
/// The desktop as the test sets it; with nothing set there is no foreground, so capture records nothing.
/// </summary>
public sealed class TestDesktop : ICaptureForegroundProvider, ICaptureBrowserInspector
{
    public CaptureForegroundInfo? Foreground { get; set; }
    public CaptureBrowserScanResult? ScanResult { get; set; }
    public bool Throw { get; set; }
    public CaptureForegroundInfo? GetForeground() => Throw ? throw new InvalidOperationException("no desktop") : Foreground;
    public CaptureBrowserScanResult? Scan(CaptureForegroundInfo foreground) => ScanResult;
}

/// <summary>
/// A licence store in memory; while Down, it reads and writes as Unavailable.
/// </summary>
public sealed class MemoryLicenseStore(StoredLicense? license = null) : ILicenseStore
{
    public StoredLicense? License { get; private set; } = license;
    public bool Down { get; set; }
    public LicenseReadResult Read() => Down ? LicenseReadResult.NotAvailable
        : License is null ? LicenseReadResult.NotFound : LicenseReadResult.OfValue(License);
    public void Clear() => License = null;

    public LicenseStoreWriteOutcome Write(StoredLicense license)
    {
        if (Down) return LicenseStoreWriteOutcome.Unavailable;
        License = license;
        return LicenseStoreWriteOutcome.Written;
    }
}

/// <summary>
/// The Linux update service with its launchers recorded instead of run.
/// </summary>
public sealed class TestUpdateService : PlatformUpdateServiceBase
{
    public List<string> Launched { get; } = new();
    protected override string PlatformId => "linux";
    protected override string InstallerExtension => ".sh";
    protected override string ExtractedBundleName => "QualeNia";
    protected override string InstallTargetPath { get; } = Directory.CreateTempSubdirectory("qualenia-target-").FullName;
    protected override void LaunchAtomicSwap(string extractedBundlePath, string installTargetPath) => Launched.Add(extractedBundlePath);
    protected override void LaunchInstallerCore(string installerPath) => Launched.Add(installerPath);
}

/// <summary>
/// An HTTP server on 127.0.0.1 that answers each request by its path; its address is put in the
/// named environment variable until it is disposed.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _variable;

    public LocalServer(string? variable = null)
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _variable = variable;
        if (variable is not null) Environment.SetEnvironmentVariable(variable, Url);
        _ = ServeAsync();
    }

    public string Url { get; }
    /// <summary>(path, request body) → (status, response body).</summary>
    public Func<string, string, (int Status, byte[] Body)> Handle { get; set; } = (_, _) => (404, []);
    public List<string> Bodies { get; } = new();

    public static (int, byte[]) Text(int status, string body) => (status, Encoding.UTF8.GetBytes(body));

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            lock (Bodies) Bodies.Add(body);
            var (status, bytes) = Handle(context.Request.Url!.AbsolutePath, body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        if (_variable is not null) Environment.SetEnvironmentVariable(_variable, null);
        _listener.Close();
    }
}

public static class TestHost
{
    /// <summary>
    /// A paid view model comes only from a store holding a licence validated within the day.
    /// </summary>
    public static TestViewModel NewViewModel(bool paid, TestUpdateService? updates = null) =>
        new(new MemoryLicenseStore(paid
            ? new StoredLicense { Key = "KEY", InstanceId = "inst", LastValidatedUtc = DateTime.UtcNow.AddHours(-1) }
            : null), updates ?? new TestUpdateService(), new TestDesktop());

    /// <summary>
    /// Stores one session's events, one every 5 s for <paramref name="seconds"/>, through a second
    /// storage on the same database file.
    /// </summary>
    public static Task AddSessionAsync(string process, DateTime localStart, int seconds, string? url = null)
    {
        var storage = new CoreStorageService();
        var start = localStart.ToUniversalTime();
        return Task.WhenAll(Enumerable.Range(0, seconds / 5).Select(i => storage.SaveEventAsync(new ActivityEvent
        {
            Timestamp = start.AddSeconds(5 * i), ProcessName = process, WindowTitle = process + " window", Url = url,
        })));
    }

    /// <summary>
    /// Runs a command as the start does, which refuses one whose CanExecute is false.
    /// </summary>
    public static Task RunAsync(this ICommand command)
    {
        Assert.True(command.CanExecute(null));
        return ((RelayCommand)command).ExecuteAsync(null);
    }
}
