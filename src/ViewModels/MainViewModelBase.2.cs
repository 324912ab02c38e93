/*
 * Loads the stored sessions for the viewed date into Sessions and the stat texts, and keeps
 * free-tier users on today. Refreshes come from every sixth captured event, from a timer and from
 * navigation. Background refreshes go through SafeRefreshAsync, which logs failures, and the
 * latest refresh task is kept in _inFlightRefresh. The file also exposes license and update state:
 * it launches a pending installer at most once per instance and passes download progress to the UI
 * dispatcher. StopAndDrainAsync flushes pending storage writes, and every caller gets the task
 * that was stored first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using QualeNia.Core.Localization;
using QualeNia.Core.Models;
using QualeNia.Core.Services;

namespace QualeNia.Core.ViewModels;

/// <summary>
/// Platform-agnostic timeline UI.
/// </summary>
public abstract partial class MainViewModelBase<TSessionItem>
    : BaseViewModel, IDisposable
{
    /// <summary>
    /// Uses decimal units, so 1_500_000 gives "1.5 MB" and 999 gives "999 B"; negative values fall
    /// through to the bytes arm.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_000_000_000 => $"{bytes / 1e9:0.0} GB",
        >= 1_000_000     => $"{bytes / 1e6:0.0} MB",
        >= 1_000         => $"{bytes / 1e3:0.0} KB",
        _                => $"{bytes} B",
    };

    /// <summary>
    /// A null last result fails the URL check, so the download is offered only after a check that
    /// returned a non-blank URL with availability other than None.
    /// </summary>
    public bool CanOpenUpdateDownload =>
        !IsUpdateBusy
        && !string.IsNullOrWhiteSpace(UpdateCoordinator.LastUpdateResult?.Response.DownloadUrl)
        && UpdateCoordinator.LastUpdateResult?.Availability != UpdateAvailability.None;

    // ── Tier gating ──
    public bool IsPaid         => Tier.IsPaid;
    public bool ShowUpgradeBanner => Tier.IsFree;

    /// <summary>
    /// Reports false while loading, so the list being cleared mid-refresh is not shown as an empty
    /// day.
    /// </summary>
    public bool IsEmpty    => !IsLoading && Sessions.Count == 0;

    // ── Header ──
    public bool IsViewingHistory => _viewDate.Date != DateTime.Today;
    public string DateLabel => _viewDate == DateTime.Today ? "Today" : _viewDate.ToString("dddd d MMMM yyyy");

    // ── Stat cards ──
    public string TotalTrackedText     => ViewModelFormatters.FormatSpan(_totalTracked);
    public string CategorizedTimeText  => ViewModelFormatters.FormatSpan(_categorizedTime);
    public string UncategorizedTimeText=> ViewModelFormatters.FormatSpan(_uncategorizedTime);
    public string TopAppsText          => _topApps ?? "—";
    /// <summary>
    /// Free tier gets an empty string because its list is capped and the total would not match the
    /// rows shown.
    /// </summary>
    public string SessionCountText     => Tier.IsPaid ? $"{_totalSessionCount} sessions" : string.Empty;

    public string LicenseStatusText
    {
        get
        {
            if (!Tier.IsPaid)
            {
                return L.TierFreeNotActivated;
            }

            // A paid tier with no validation time shows the generic active text; otherwise the UTC
            // time is shown in local time.
            DateTime? t = Tier.LastValidatedUtc;

            return t.HasValue
                ? string.Format(L.LicenseStatusValidatedFormat, t.Value.ToLocalTime())
                : L.LicenseStatusActive;
        }
    }

    // ── Commands ──
    public ICommand PreviousDayCommand         { get; }
    public ICommand NextDayCommand             { get; }
    public ICommand ExportCsvCommand           { get; }
    public ICommand ManageCategoriesCommand    { get; }
    public ICommand DiagnosticsCommand         { get; }
    public ICommand GoTodayCommand             { get; }
    public ICommand ActivateLicenseCommand     { get; }
    public ICommand UpgradeCommand             { get; }
    public ICommand CheckForUpdatesCommand     { get; }
    public ICommand OpenUpdateDownloadCommand  { get; }
    public ICommand RestartToInstallCommand    { get; }

    protected async Task RefreshTimelineAsync()
    {
        IsLoading = true;
        try
        {
            // Free tier: today only.
            if (!Tier.IsPaid && _viewDate.Date != DateTime.Today)
            {
                _viewDate = DateTime.Today;
            }

            // Localized "in progress" label — formatted here, never inside SQL.
            string liveLabel = L.TimelineOngoing;
            TitleKey sessionKey = L.TimelineSessionKey;

            // Both queries run on the thread pool. The list is capped by FreeSessionLimit but
            // totalCount is not, so the count can exceed the rows shown.
            var (sessions, totalCount) = await Task.Run(() =>
                (Storage.GetSessionsForDate(_viewDate, liveLabel, sessionKey,
                                            Tier.FreeSessionLimit),
                 Storage.GetSessionCountForDate(_viewDate)));

            // Stats are computed from the loaded, possibly capped, sessions rather than from
            // totalCount.
            RecalculateStats(sessions);
            _totalSessionCount = totalCount;
            Sessions.Clear();
            foreach (TimelineSession s in sessions)
            {
                Sessions.Add(CreateSessionItem(s));
            }

            Notify(nameof(IsViewingHistory), nameof(DateLabel), nameof(IsEmpty), nameof(SessionCountText));
        }
        finally
        {
            // Clearing this in finally lets IsEmpty and loading state recover even when storage
            // throws.
            IsLoading = false;
        }
    }

    private void OnEventCaptured(ActivityEvent ev)
    {
        // While history is shown, live events do not touch the counter.
        if (_viewDate != DateTime.Today)
        {
            return;
        }

        // Increment returns 1 to 5 for the first five events, which return; the sixth resets the
        // counter and starts a refresh. Interlocked keeps the count consistent across threads.
        if (Interlocked.Increment(ref _eventsSinceRefresh) < 6)
        {
            return;
        }

        Interlocked.Exchange(ref _eventsSinceRefresh, 0);
        // Only the newest task is stored; an earlier refresh keeps running.
        Interlocked.Exchange(ref _inFlightRefresh, SafeRefreshAsync());
    }

    protected async Task SafeRefreshAsync()
    {
        try
        {
            await RefreshTimelineAsync();
        }
        catch
        {
            // Swallows every exception, so timer and event refreshes never leave an unobserved
            // fault; the failure is only logged.
            ViewModelLog.Warn("SafeRefreshAsync");
        }
    }

    protected void OnRefreshTimerTick()
    {
        Interlocked.Exchange(ref _inFlightRefresh, SafeRefreshAsync());
    }

    private void OnUpdateCheckTimerTick()
    {
        if (CanDownloadInBackground())
        {
            // The check result is discarded; the task is fire-and-forget.
            _ = RunCheckUpdatesAsync(userInitiated: false);
        }
    }

    public Task StopAndDrainAsync()
    {
        if (_drainTask != null)
        {
            return _drainTask;
        }

        Task drain = DrainAsync();
        // If two callers race, both receive whichever drain task was stored first.
        return Interlocked.CompareExchange(ref _drainTask, drain, null) ?? drain;
    }

    private async Task DrainAsync()
    {
        try
        {
            await Storage.FlushPendingAsync();
        }
        catch
        {
            // Never block logout on a stuck worker.
            ViewModelLog.Warn("StopAndDrain");
        }
    }

    private async Task NavigateDayAsync(int delta)
    {
        _viewDate = _viewDate.AddDays(delta);
        // A free-tier user moving off today is not refreshed here.
        if (!Tier.IsPaid && _viewDate.Date != DateTime.Today)
        {
            return;
        }

        await RefreshTimelineAsync();
    }

    private async Task GoTodayAsync()
    {
        _viewDate = DateTime.Today;
        await RefreshTimelineAsync();
    }

    private async Task OnTierValidated(ValidationResult result)
    {
        // Invalid or OfflineExpired only sets the status message; any other result refreshes,
        // since tier limits may have changed. Tier properties are re-notified either way.
        string? outcome = result is ValidationResult.Invalid or ValidationResult.OfflineExpired ? L.LicenseNotValidated : null;
        if (outcome is null)
        {
            await RefreshTimelineAsync();
        }
        else
        {
            StatusText = outcome;
        }
        Notify(nameof(IsPaid), nameof(ShowUpgradeBanner),
               nameof(LicenseStatusText));
    }

    // ---------- Shared formatting ----------

    private void RecalculateStats(IEnumerable<TimelineSession> sessions)
    {
        // Materialize exactly once.
        List<TimelineSession> cached = sessions.ToList();

        // Sessions are listed once so the sums below don't re-enumerate them. Example: 600 s
        // Uncategorized plus 1200 s in another category gives 30 min tracked, 10 uncategorized, 20
        // categorized.
        _totalTracked   = TimeSpan.FromSeconds(cached.Sum(s => s.DurationSeconds));
        _uncategorizedTime = TimeSpan.FromSeconds(
            cached.Where(s => s.EffectiveCategory == AppCategory.Uncategorized).Sum(s => s.DurationSeconds));
        _categorizedTime = _totalTracked - _uncategorizedTime;

        // Groups by app, sums durations and keeps the top three joined with " · ". Blank names
        // become the unknown-app label, and no sessions gives "—".
        _topApps = string.Join(" · ",
            cached.GroupBy(s => s.AppName)
                  .OrderByDescending(g => g.Sum(s => s.DurationSeconds))
                  .Take(3)
                  .Select(g => string.IsNullOrEmpty(g.Key) ? L.TimelineUnknownApp : g.Key)
                  .DefaultIfEmpty("—"));

        Notify(nameof(TotalTrackedText));
        Notify(nameof(CategorizedTimeText));
        Notify(nameof(UncategorizedTimeText));
        Notify(nameof(TopAppsText));
    }

    /// <summary>Whether the user asked to install.</summary>
    public bool UserRequestedUpdateInstall => _userRequestedUpdateInstall;

    private void RequestUpdateInstallExit()
    {
        // The flag is set before the exit request so it already reads true during shutdown.
        _userRequestedUpdateInstall = true;
        RequestExitForMandatoryInstall();
    }

    public bool TryLaunchPendingUpdateInstaller()
    {
        // Existence checks and the hash-checked launcher are passed as delegates, so Evaluate
        // decides the outcome without touching the file system itself.
        InstallerLaunchOutcome outcome = InstallerLaunchAttempt.Evaluate(
            _installerLaunchAttempted,
            UpdateCoordinator.PendingInstallerPath,
            Path.Exists,
            Directory.Exists,
            path => Updates.LaunchInstaller(
                path,
                UpdateCoordinator.PendingInstallerSha256),
            ViewModelLog.Warn);

        switch (outcome)
        {
            case InstallerLaunchOutcome.AlreadyAttempted:
                // Repeat calls report success without launching again.
                return true;
            case InstallerLaunchOutcome.PathDoesNotExist:
                // A missing installer clears the stored path and hash so it is not retried, and
                // reports failure.
                _installerLaunchAttempted = true;
                Storage.SetPendingUpdateInstallerPath(null);
                Storage.SetPendingUpdateInstallerSha256(null);
                return false;
            case InstallerLaunchOutcome.LaunchedLegacy:
            case InstallerLaunchOutcome.LaunchedAtomicSwap:
                _installerLaunchAttempted = true;
                UpdateCoordinator.MarkPendingInstallerLaunched();
                return true;
            default:
                // Other outcomes leave the attempted flag unset, so a later call can try again.
                return false;
        }
    }

    private void OnUpdateStateChanged(UpdateFlowState state)
    {
        UpdateFlowState = state;
    }

    private void OnUpdateDownloadProgress(long bytesDownloaded, long? totalBytes)
    {
        // The byte counts are not forwarded; only change notifications are posted, and bound views
        // re-read the progress properties on the UI dispatcher.
        _uiDispatcher.Post(
            () => Notify(nameof(DownloadProgressPercent), nameof(HasDeterminateDownloadProgress), nameof(DownloadProgressText)));
    }
}
