using System.Collections.Concurrent;
using System.Runtime.Loader;
using QualeNia.Core.Localization;
using QualeNia.Core.Models;
using QualeNia.Core.Services;
using static QualeNia.Core.Models.AppCategory;
using static QualeNia.Core.Services.DiagnosticsService;
using M = QualeNia.Core.Services.UpdateCoordinator.Messages;

namespace QualeNia.Core.Tests;

/// <summary>
/// The rules the view-model jobs rest on: categories, grouping, tier, updates, diagnostics, storage
/// and capture.
/// </summary>
public class RuleTests
{
    static readonly DateTime T0 = new(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void CategoryRules_DomainWinsIgnoresCaseAndSetsReplaceWholeSet()
    {
        try
        {
            Assert.Equal(Development, CategoryRules.Classify("firefox", "GitHub.com"));
            Assert.Equal(Research, CategoryRules.Classify("Slack", "wikipedia.org"));
            Assert.Equal(Communication, CategoryRules.Classify("SLACK", "unknown.example"));
            Assert.Equal(Uncategorized, CategoryRules.Classify("nothing", null));
            CategoryRules.SetProcessRules(new() { ["nothing"] = Media });
            CategoryRules.SetDomainRules(new() { ["example.org"] = Planning });
            Assert.Equal(Media, CategoryRules.Classify("NOTHING", null));
            Assert.Equal(Uncategorized, CategoryRules.Classify("Slack", "github.com"));
            Assert.Equal(Planning, CategoryRules.Classify("x", "Example.ORG"));
        }
        finally
        {
            CategoryRules.SetProcessRules(CategoryRules.GetDefaultProcessRules());
            CategoryRules.SetDomainRules(CategoryRules.GetDefaultDomainRules());
        }
    }

    [Fact]
    public void SessionGrouper_SplitsOnProcessDomainAndGapAndDropsShortSessions()
    {
        ActivityEvent Ev(int sec, string proc, string? url = null, string? tabs = null) =>
            new() { Timestamp = T0.AddSeconds(sec), ProcessName = proc, WindowTitle = proc, Url = url, Tabs = tabs };
        var events = new[]
        {
            Ev(0, "chrome", "https://www.github.com/a", "A|B"), Ev(5, "chrome", "github.com/b", "b| C"),
            Ev(10, "chrome", "https://gitlab.com/x"), Ev(15, "chrome", "https://gitlab.com/y"),
            Ev(20, "code"), Ev(25, "code"),
            // Gap of exactly 90 s stays; 91 s splits.
            Ev(30, "Slack"), Ev(120, "slack"), Ev(211, "slack"), Ev(216, "slack"),
            Ev(300, "vlc"),
        };
        var sessions = SessionGrouper.GroupRange(events.Reverse(), 5000);
        Assert.Equal("0-10 chrome github.com;10-20 chrome gitlab.com;20-30 code ;30-125 Slack ;211-221 slack ",
            string.Join(";", sessions.Select(s =>
                $"{(s.StartTime - T0).TotalSeconds}-{(s.EndTime - T0).TotalSeconds} {s.ProcessName} {s.Domain}")));
        Assert.Equal("A|B|C", sessions[0].Tabs);
    }

    sealed class Clock(DateTime now) : TimeProvider
    {
        public DateTime Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    sealed class Lemon : ILemonSqueezyLicenseClient
    {
        public ValidationOutcome Outcome;
        public int Validations;
        public Task<ActivationResponse> ActivateAsync(string key, string name, CancellationToken ct) =>
            Task.FromResult(new ActivationResponse(ActivationOutcome.Activated, "inst", null));
        public Task<ValidationResponse> ValidateAsync(string key, string id, CancellationToken ct)
        {
            Validations++;
            return Task.FromResult(new ValidationResponse(Outcome, null));
        }
        public Task DeactivateAsync(string key, string id, CancellationToken ct) =>
            throw new HttpRequestException("offline");
    }

    static (CoreTierService, MemoryLicenseStore, Lemon, Clock) Tier(double validatedHoursAgo, ValidationOutcome outcome)
    {
        var clock = new Clock(T0);
        var store = new MemoryLicenseStore(new() { Key = "k", InstanceId = "i", LastValidatedUtc = T0.AddHours(-validatedHoursAgo) });
        var lemon = new Lemon { Outcome = outcome };
        return (new CoreTierService(store, lemon, "test-machine", clock), store, lemon, clock);
    }

    [Fact]
    public async Task CoreTier_OfflineGraceLastsSevenDays()
    {
        var (tier, _, _, clock) = Tier(72, ValidationOutcome.NetworkUnavailable);
        Assert.Equal(ValidationResult.OfflineGrace, await tier.EnsureValidatedAsync());
        Assert.True(tier.IsPaid);
        Assert.Null(tier.FreeSessionLimit);
        clock.Now = T0.AddDays(5);
        Assert.False(tier.IsPaid);
        Assert.Equal(ValidationResult.OfflineExpired, await tier.EnsureValidatedAsync());
        Assert.Equal(CoreTierService.FreeTierSessionLimit, tier.FreeSessionLimit);
    }

    [Fact]
    public async Task CoreTier_RevalidatesAfterADayAndClearsAnInvalidLicence()
    {
        var (tier, store, lemon, clock) = Tier(25, ValidationOutcome.Valid);
        Assert.Equal(ValidationResult.Valid, await tier.EnsureValidatedAsync());
        Assert.Equal((1, T0), (lemon.Validations, store.License!.LastValidatedUtc));
        clock.Now = T0.AddHours(23);
        Assert.Equal(ValidationResult.Valid, await tier.EnsureValidatedAsync());
        Assert.Equal(1, lemon.Validations);

        (tier, store, _, _) = Tier(25, ValidationOutcome.Invalid);
        Assert.Equal(ValidationResult.Invalid, await tier.EnsureValidatedAsync());
        Assert.Null(store.License);
        Assert.False(tier.IsPaid);
    }

    [Fact]
    public async Task CoreTier_ActivationNeedsTheStoreAndDeactivateAlwaysClears()
    {
        var store = new MemoryLicenseStore { Down = true };
        var tier = new CoreTierService(store, new Lemon(), "test-machine", new Clock(T0));
        Assert.Equal(ActivationResult.StoreUnavailable, await tier.ActivateAsync("key"));
        Assert.False(tier.IsPaid);
        store.Down = false;
        Assert.Equal(ActivationResult.Success, await tier.ActivateAsync(" key "));
        Assert.Equal("key", store.License!.Key);
        Assert.True(tier.IsPaid);
        await tier.DeactivateAsync();
        Assert.Null(store.License);
        Assert.False(tier.IsPaid);
    }

    [Fact]
    public async Task UpdateCoordinator_ChecksDownloadsAndKeepsResultOnFailure()
    {
        var response = new UpdateResponse { LatestVersion = "2.0.0", DownloadUrl = "http://x/setup", Sha256 = "ab" };
        UpdateOperationResult<UpdateCheckResult> Checked(UpdateAvailability a) => new() { Value = new() { Availability = a, Response = response } };
        var check = Checked(UpdateAvailability.UpToDate);
        var download = new UpdateOperationResult<string> { Value = "/u/setup" };
        int downloads = 0;
        var c = new UpdateCoordinator((_, _, _) => Task.FromResult(check), (_, _, progress) =>
        {
            downloads++;
            progress?.Invoke(50, 100);
            return Task.FromResult(download);
        });
        UpdateCoordinatorRequest Req(bool auto, bool background = true) =>
            new() { CurrentVersion = "1.0.0", Channel = "stable", AutoUpdateEnabled = auto, CanDownloadInBackground = background, UserInitiated = true };

        await c.DownloadLatestAsync(null);
        Assert.Equal(M.CheckForUpdatesFirst, c.UpdateStatusText);
        var a = await c.CheckForUpdatesAsync(Req(true));
        Assert.Equal((true, M.NoUpdatesFound), (a.LastCheckChanged, a.StatusMessage));

        check = Checked(UpdateAvailability.Available);
        a = await c.CheckForUpdatesAsync(Req(false));
        Assert.Equal(M.UpdateAvailableShort, a.StatusMessage);
        a = await c.CheckForUpdatesAsync(Req(true, background: false));
        Assert.Equal((true, (string?)null), (a.LastCheckChanged, a.StatusMessage));
        a = await c.CheckForUpdatesAsync(Req(true));
        Assert.Equal((true, M.UpdateDownloadedWillInstallOnExit), (a.PendingInstallerChanged, a.StatusMessage));
        Assert.Equal(("/u/setup", "ab", 50L, (long?)100),
            (c.PendingInstallerPath, c.PendingInstallerSha256, c.DownloadProgressBytesDownloaded, c.DownloadProgressTotalBytes));

        var (lastResult, lastCheck) = (c.LastUpdateResult, c.LastUpdateCheckUtc);
        check = Checked(UpdateAvailability.UpToDate) with { State = UpdateFlowState.Failed, Error = new HttpRequestException("down") };
        a = await c.CheckForUpdatesAsync(Req(true));
        Assert.Equal(M.UpdateCheckFailedShort, a.StatusMessage);
        Assert.Same(lastResult, c.LastUpdateResult);
        Assert.Equal(lastCheck, c.LastUpdateCheckUtc);

        check = Checked(UpdateAvailability.Mandatory);
        Assert.True((await c.CheckForUpdatesAsync(Req(true))).ShouldExitForMandatoryInstall);
        download = new() { State = UpdateFlowState.Failed, Error = new IOException("disk full") };
        a = await c.CheckForUpdatesAsync(Req(true));
        Assert.False(a.ShouldExitForMandatoryInstall);
        Assert.EndsWith("The download failed.", a.DialogMessage);
        Assert.Equal(3, downloads);
    }

    [Fact]
    public void Diagnostics_CountsScansDedupsWarningsAndThrowsUninitialized()
    {
        var warns = new List<string>();
        var errors = new List<string>();
        try
        {
            Initialize(warns.Add, (m, _) => errors.Add(m), () => "/logs/today.log", () => "TAIL");
            foreach (var (browser, ok) in new[] { ("Chrome", true), ("chrome", true), ("chrome", false), ("Firefox", false), (" ", true) })
                RecordScanResult(browser, ok);
            var stats = GetScanStatsSnapshot();
            Assert.Equal((2L, 2L, 50), (stats.TotalOk, stats.TotalFail, stats.SuccessPercent));
            var log = BuildSupportLog();
            Assert.StartsWith("=== QualeNia Support Diagnostics ===", log);
            Assert.Contains("Latest Log File: /logs/today.log", log);
            Assert.Contains("50% (2/4)", log);
            Assert.Contains("  - Chrome: 67% (2/3)", log);
            Assert.EndsWith(Environment.NewLine + "TAIL", log);

            foreach (var detail in new[] { "retry 3 of 10", "retry 4 of 12", "gave up" })
                RecordFailure("ui", "RecoverWindow", detail: detail);
            RecordFailure("ui", "Scan", detail: "not a window stage");
            RecordFailure("ui", "Scan", new IOException("boom 1"));
            RecordFailure("ui", "Scan", new IOException("boom 2"));
            Assert.Equal(new[] { "[FAIL] ui:RecoverWindow — retry 3 of 10", "[FAIL] ui:RecoverWindow — gave up" }, warns);
            Assert.Equal(new[] { "[FAIL] ui:Scan — boom 1", "[FAIL] ui:Scan — boom 2" }, errors);

            // A fresh copy of the assembly has never been initialized.
            var context = new AssemblyLoadContext("uninitialized", isCollectible: true);
            var type = typeof(DiagnosticsService);
            var fresh = context.LoadFromAssemblyPath(type.Assembly.Location).GetType(type.FullName!)!.GetMethod(nameof(BuildSupportLog))!;
            var thrown = Assert.Throws<System.Reflection.TargetInvocationException>(() => fresh.Invoke(null, null));
            Assert.IsType<InvalidOperationException>(thrown.InnerException);
            context.Unload();
        }
        finally
        {
            TestData.UseTempDataFolder();
        }
    }

    [Fact]
    public async Task Storage_ReadsALocalDayGroupsLimitsAndPrunesByTier()
    {
        // A zone far from UTC, so a local day differs from the UTC day.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            TestData.UseTempDataFolder();
            var storage = new CoreStorageService();
            var day = DateTime.Today.AddDays(-2);
            var nowUtc = DateTime.UtcNow;
            DateTime At(double seconds) => day.AddSeconds(seconds).ToUniversalTime();
            // Saved newest first; p9 lies just outside the day on either side.
            foreach (var (utc, proc) in new[] { (At(86400), "p9"), (At(86395), "p2"), (At(86390), "p2"), (At(36005), "p1"),
                         (At(36000), "p1"), (At(5), "p0"), (At(0), "p0"), (At(-1), "p9"), (nowUtc.AddSeconds(-5), "live"), (nowUtc, "live"),
                         (nowUtc.AddDays(-8), "old"), (nowUtc.AddDays(-400), "old") })
                await storage.SaveEventAsync(new()
                    { Timestamp = utc, ProcessName = proc, WindowTitle = "t" + proc, Url = proc == "p0" ? "https://www.github.com/x" : null });

            var events = await storage.GetEventsForDayAsync(day);
            Assert.Equal("p0 p0 p1 p1 p2 p2", string.Join(" ", events.Select(e => e.ProcessName)));
            Assert.Equal(day.ToUniversalTime(), events[0].Timestamp);
            Assert.Equal(DateTimeKind.Utc, events[0].Timestamp.Kind);

            var key = new TitleKey("{0}|{1}");
            string Sessions(DateTime localDay, int? limit) =>
                string.Join(" ", storage.GetSessionsForDate(localDay, "now", key, limit).Select(s => s.Title + s.EndLabel));
            Assert.Equal("p0|github.com p1|tp1 p2|tp2", Sessions(day, null));
            Assert.Equal("p1|tp1 p2|tp2", Sessions(day, 2));
            Assert.Equal(3, storage.GetSessionCountForDate(day));
            Assert.Equal("live|tlivenow", Sessions(DateTime.Today, null));

            async Task<int> Count(DateTime utc) => (await storage.GetEventsForDayAsync(utc.ToLocalTime())).Count;
            await storage.PruneOldEventsAsync(isPaid: true);
            Assert.Equal((1, 0), (await Count(nowUtc.AddDays(-8)), await Count(nowUtc.AddDays(-400))));
            await storage.PruneOldEventsAsync(isPaid: false);
            Assert.Equal((0, 6), (await Count(nowUtc.AddDays(-8)), await Count(day.ToUniversalTime())));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void Storage_SettingsHaveDefaultsAndRoundTrip()
    {
        TestData.UseTempDataFolder();
        var storage = new CoreStorageService();
        Assert.True(storage.GetAutoUpdateEnabled());
        Assert.Equal(CoreStorageService.DefaultUpdateChannel, storage.GetUpdateChannel());
        Assert.Null(storage.GetLastUpdateCheckUtc());
        Assert.Equal(CategoryRules.GetDefaultDomainRules(), storage.GetDomainCategoryRules());

        storage.SetAutoUpdateEnabled(false);
        storage.SetUpdateChannel(UpdateChannels.Beta);
        storage.SetLastUpdateCheckUtc(T0);
        storage.SetPendingUpdateInstallerPath("/u/setup");
        storage.SetPendingUpdateInstallerSha256("ab");
        storage.SetDomainCategoryRules(new() { ["a.com"] = Media });
        var reopened = new CoreStorageService();
        Assert.False(reopened.GetAutoUpdateEnabled());
        Assert.Equal(UpdateChannels.Beta, reopened.GetUpdateChannel());
        var checkedAt = reopened.GetLastUpdateCheckUtc()!.Value;
        Assert.Equal((T0, DateTimeKind.Utc), (checkedAt, checkedAt.Kind));
        Assert.Equal(("/u/setup", "ab"), (reopened.GetPendingUpdateInstallerPath(), reopened.GetPendingUpdateInstallerSha256()));
        var domains = reopened.GetDomainCategoryRules();
        Assert.Equal((1, Media), (domains.Count, domains["A.COM"]));
        reopened.SetPendingUpdateInstallerPath(null);
        reopened.SetPendingUpdateInstallerSha256(null);
        Assert.Equal((null, null), (storage.GetPendingUpdateInstallerPath(), storage.GetPendingUpdateInstallerSha256()));
    }

    /// <summary>Counts finished ticks (the tick scope is disposed last) and records scans and failures.</summary>
    sealed class Diag : ICaptureDiagnostics, IDisposable
    {
        public int Ticks;
        public ConcurrentQueue<string> Log = new();
        public IDisposable BeginTick(long id) => this;
        public void Dispose() => Interlocked.Increment(ref Ticks);
        public void Breadcrumb(string area, string name, string detail) { }
        public void Success(string metric) { }
        public void Failure(string area, string reason, Exception? ex = null) => Log.Enqueue("fail " + ex?.Message);
        public void ForegroundSnapshot(CaptureForegroundInfo window) { }
        public void BrowserSnapshot(string process, string version, CaptureForegroundInfo window, CaptureBrowserScanResult scan,
            bool cached) => Log.Enqueue($"scan {scan.Url} {cached}");
    }

    static async Task Until(Func<bool> done)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 500, "timed out");
            await Task.Delay(10);
        }
    }

    [Fact]
    public async Task Capture_SavesScansFallsBackForTheSameWindowAndSurvivesErrors()
    {
        var saved = new ConcurrentQueue<ActivityEvent>();
        var errors = new ConcurrentQueue<Exception>();
        var desk = new TestDesktop { Foreground = new("chrome", "GitHub", false), ScanResult = new(true, "https://github.com/x", "a|b", "120") };
        var diag = new Diag();
        var capture = new CoreCaptureService(e => { saved.Enqueue(e); return Task.CompletedTask; }, _ => { }, errors.Enqueue, desk, desk, diag);
        // Each Start runs its first tick at once.
        async Task Tick(int n)
        {
            capture.Start();
            await Until(() => diag.Ticks == n);
            capture.Stop();
        }
        string Last() => string.Join(" ", saved.Count, saved.Last().ProcessName, saved.Last().Url, saved.Last().Tabs);

        await Tick(1);
        Assert.Equal("1 chrome https://github.com/x a|b", Last());
        desk.ScanResult = new(false, "https://partial", null, "120");
        await Tick(2);
        Assert.Equal("2 chrome https://github.com/x a|b", Last());
        Assert.Equal("scan https://github.com/x True", diag.Log.Last());
        desk.Foreground = new("chrome", "Other", false);
        await Tick(3);
        Assert.Equal("3 chrome  ", Last());
        Assert.Equal("scan https://partial False", diag.Log.Last());
        desk.Foreground = null;
        await Tick(4);
        Assert.Equal("3 chrome  ", Last());

        desk.Throw = true;
        capture.Start();
        await Until(() => !errors.IsEmpty);
        capture.Stop();
        Assert.Equal("no desktop", Assert.Single(errors).Message);
        Assert.Equal("fail no desktop", diag.Log.Last());
        desk.Throw = false;
        desk.Foreground = new("code", "main.cs", false);
        await Tick(6);
        Assert.Equal("4 code  ", Last());
    }
}
