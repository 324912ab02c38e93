using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Input;
using QualeNia.Core.Models;
using QualeNia.Core.Services;

namespace QualeNia.Core.ViewModels;

public abstract partial class MainViewModelBase<TSessionItem> : BaseViewModel, IDisposable
{
    protected readonly CoreStorageService Storage;
    protected readonly CoreTierService Tier;
    protected readonly CoreCaptureService Capture;
    protected readonly PlatformUpdateServiceBase Updates;
    protected readonly UpdateCoordinator UpdateCoordinator;
    private readonly IUiDispatcher _uiDispatcher;

    private DateTime _viewDate = DateTime.Today;
    private bool _autoScrollEnabled = true;
    private string _statusText = "Ready";
    private bool _isLoading;
    private string _updateChannel = CoreStorageService.DefaultUpdateChannel;
    private bool _disposed;
    private bool _autoUpdateEnabled;
    private UpdateFlowState _updateFlowState;
    private bool _userRequestedUpdateInstall;
    private bool _installerLaunchAttempted;

    private TimeSpan _totalTracked;
    private TimeSpan _categorizedTime;
    private TimeSpan _uncategorizedTime;
    private string _topApps;
    private int _totalSessionCount;

    public ObservableCollection<TSessionItem> Sessions { get; } = new();

    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    private int _eventsSinceRefresh;
    /// <summary>
    /// A refresh is triggered after this many captured events, between the 60-second timer
    /// refreshes.
    /// </summary>
    private const int RefreshEvery = 6;

    private Task _drainTask;

    /// <summary>
    /// Starts completed, so the first refresh has no prior refresh to wait for.
    /// </summary>
    private Task _inFlightRefresh = Task.CompletedTask;
    private readonly IPeriodicTimer _refreshTimer;
    private readonly IPeriodicTimer _updateCheckTimer;

    protected Func<TimeSpan, Action, IPeriodicTimer> CreatePeriodicTimer { get; }

    protected abstract TSessionItem CreateSessionItem(TimelineSession session);
    protected abstract Task<string?> PromptLicenseKeyAsync();
    protected abstract Task ShowMessageAsync(string title, string message);
    protected abstract Task<bool> PromptUpdateDownloadedAsync(string version);
    protected abstract Task<CategoryConfigResult?> PromptCategoryConfigAsync(
        Dictionary<string, AppCategory> currentDomainRules,
        Dictionary<string, AppCategory> currentProcessRules,
        bool isReadOnly);
    protected abstract Task OpenDiagnosticsAsync();
    protected abstract Task<string?> PickCsvSaveFileAsync(string suggestedFileName);
    protected abstract void RequestExitForMandatoryInstall();
    protected abstract Task DispatchToUiAsync(Action callback);
    protected abstract (string title, string message) GetSecureStorageFailureMessage();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected MainViewModelBase(
        Func<CoreStorageService, ILicenseStore> licenseStoreFactory,
        ICaptureForegroundProvider foregroundProvider,
        ICaptureBrowserInspector browserInspector,
        IUiDispatcher uiDispatcher,
        PlatformUpdateServiceBase updates,
        Func<TimeSpan, Action, IPeriodicTimer> periodicTimerFactory,
        string initialPendingInstallerStatus)
    {
        ArgumentNullException.ThrowIfNull(licenseStoreFactory);
        ArgumentNullException.ThrowIfNull(foregroundProvider);
        ArgumentNullException.ThrowIfNull(browserInspector);
        ArgumentNullException.ThrowIfNull(uiDispatcher);
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(periodicTimerFactory);
        CreatePeriodicTimer = periodicTimerFactory;

        _uiDispatcher = uiDispatcher;
        Storage = new CoreStorageService();
        var licenseStore = licenseStoreFactory(Storage);
        Tier = new CoreTierService(licenseStore, LemonSqueezyLicenseClient.Default, Environment.MachineName);

        // Category rules are loaded before capture starts, so the first coalesced events are
        // classified with the stored domain and process rules.
        CategoryRules.SetDomainRules(Storage.GetDomainCategoryRules());
        CategoryRules.SetProcessRules(Storage.GetProcessCategoryRules());

        var appDataPath = CoreStorageService.AppDataDirectory;
        StagedInstallerGuard.SweepStaleHelperArtifacts(
            appDataPath,
            TimeSpan.FromDays(7),
            p => Errors.NonFatal(p, "helper artifact sweep"));

        Capture = new CoreCaptureService(
            saveEvent: Storage.SaveEventAsync,
            onEventCoalesced: OnEventCaptured,
            onError: ex => Errors.NonFatal(ex, "capture"),
            foreground: foregroundProvider,
            browser: browserInspector,
            diagnostics: new DiagnosticsCaptureAdapter());
        // Capture begins inside the constructor, so events can arrive through OnEventCaptured
        // before a derived class finishes constructing.
        Capture.Start();

        // Moving to another day is a paid-tier feature; free users can only return to today.
        PreviousDayCommand = new RelayCommand(() => ChangeDay(-1), () => Tier.IsPaid);
        NextDayCommand = new RelayCommand(() => ChangeDay(1), () => Tier.IsPaid);
        ExportCsvCommand = new RelayCommand(ExportCsvAsync, () => Tier.IsPaid);
        ManageCategoriesCommand = new RelayCommand(RunRefreshWithCategoryPromptAsync);
        DiagnosticsCommand = new RelayCommand(OpenDiagnosticsAsync);
        GoTodayCommand = new RelayCommand(ResetDay);
        ActivateLicenseCommand = new RelayCommand(EnsurePortableActivationAsync);
        UpgradeCommand = new RelayCommand(() =>
        {
            AppLauncher.OpenUrl(LemonSqueezyLicenseClient.Default.BuildCheckoutUrl());
        });
        CheckForUpdatesCommand = new RelayCommand(() => RunCheckUpdatesAsync(userInitiated: true), () => !IsUpdateBusy);
        OpenUpdateDownloadCommand = new RelayCommand(RunDownloadLatestUpdateAsync, () => !IsUpdateBusy);

        // Pruning runs in the background; a faulted prune is only reported as non-fatal, so
        // startup never waits on it or fails because of it.
        _ = Storage.PruneOldEventsAsync(Tier.IsPaid).ContinueWith(Errors.NonFatal, TaskContinuationOptions.OnlyOnFaulted);
        Updates = updates;

        UpdateCoordinator = new UpdateCoordinator(Updates.CheckForUpdatesAsync, Updates.DownloadInstallerAsync);

        _autoUpdateEnabled = Storage.GetAutoUpdateEnabled();
        UpdateChannel = Storage.GetUpdateChannel();

        // Stale installer cleanup runs before the pending path is evaluated, using the same
        // seven-day age limit as the helper artifact sweep above.
        var stagedInstallerPath = Storage.GetPendingUpdateInstallerPath();
        PlatformUpdateServiceBase.CleanupStaleInstallers(stagedInstallerPath, TimeSpan.FromDays(7));
        var expectedSha256 = Storage.GetPendingUpdateInstallerSha256();
        if (stagedInstallerPath is not null)
        {
            // The pending installer is weighed against the running version and whether the path
            // exists; only a Keep result survives into the coordinator's initial state.
            var decision = StagedInstallerGuard.EvaluatePendingInstaller(stagedInstallerPath, CurrentVersionText, System.IO.Path.Exists);
            if (decision == StagedInstallerGuard.StaleBundleDecision.ClearStorageAndDeleteBundle)
            {
                StagedInstallerGuard.TryDeleteStagedBundle(stagedInstallerPath, Errors.NonFatal);
            }

            // Both the delete-bundle decision and any other non-Keep decision clear the stored
            // path and hash, so the coordinator below never starts with a pointer to an installer
            // that was judged stale.
            if (decision != StagedInstallerGuard.StaleBundleDecision.Keep)
            {
                Storage.SetPendingUpdateInstallerPath(null);
                Storage.SetPendingUpdateInstallerSha256(null);
                stagedInstallerPath = null;
                expectedSha256 = null;
            }
        }

        // The existence flag is computed here rather than trusted from storage, so a staged file
        // deleted outside the app starts the coordinator with no installer to launch.
        UpdateCoordinator.Initialize(
            Storage.GetLastUpdateCheckUtc(),
            stagedInstallerPath,
            expectedSha256,
            stagedInstallerPath is not null && File.Exists(stagedInstallerPath),
            initialPendingInstallerStatus);

        // This command is created after Initialize because its can-execute check depends on the
        // pending installer state set there.
        RestartToInstallCommand = new RelayCommand(() => RequestUpdateInstallExit(), () => !IsUpdateBusy && HasPendingInstaller);

        // Both timers are created and started last, after every field their callbacks read has
        // been assigned.
        _refreshTimer = periodicTimerFactory(TimeSpan.FromSeconds(60), OnRefreshTimerTick);
        _refreshTimer.Start();
        _updateCheckTimer = periodicTimerFactory(UpdateCheckInterval, OnUpdateCheckTimerTick);
        _updateCheckTimer.Start();
    }

    /// <summary>
    /// Initial refresh, update check and licence validation are started here rather than in the
    /// constructor, so a derived class can finish its own setup first. Each task is
    /// fire-and-forget.
    /// </summary>
    protected void StartInitialBackgroundWork()
    {
        _ = SafeRefreshAsync();
        _ = RunCheckUpdatesAsync(userInitiated: false);
        _ = ValidateTierAsync();
    }

    /// <summary>
    /// Controls-enabled depends on loading, so it is re-notified with it.
    /// </summary>
    public bool IsLoading { get => _isLoading; protected set { Set(ref _isLoading, value); Notify(nameof(IsControlsEnabled)); } }
    public bool IsControlsEnabled => !IsLoading;
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public bool AutoScrollEnabled { get => _autoScrollEnabled; set => Set(ref _autoScrollEnabled, value); }
    public bool AutoUpdateEnabled
    {
        get => _autoUpdateEnabled;
        set
        {
            // An unchanged value returns early, so storage is written only on a real change.
            if (_autoUpdateEnabled == value) return;
            if (Set(ref _autoUpdateEnabled, value))
            {
                Storage.SetAutoUpdateEnabled(value);
            }
        }
    }

    public string UpdateChannel
    {
        get => _updateChannel;
        set
        {
            if (string.Equals(_updateChannel, value))
            {
                return;
            }

            Set(ref _updateChannel, value);
            Storage.SetUpdateChannel(value);
        }
    }

    /// <summary>
    /// A platform may refuse background downloads, e.g. on battery or a metered network.
    /// </summary>
    protected virtual bool CanDownloadInBackground() => true;

    /// <summary>
    /// Stops the refresh and update-check timers, so no new refresh starts while draining.
    /// </summary>
    protected virtual void OnDrainStopProducers()
    {
        _refreshTimer.Dispose();
        _updateCheckTimer.Dispose();
    }

    private void RaisePaidStateChanged()
    {
        Notify(nameof(IsPaid), nameof(ShowUpgradeBanner), nameof(LicenseStatusText), nameof(SessionCountText));
        RaiseCommands(PreviousDayCommand, NextDayCommand, ExportCsvCommand);
    }

    public void Dispose()
    {
        // Calling Dispose again would dispose the timers twice, so the flag makes later calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _refreshTimer.Dispose();
        _updateCheckTimer.Dispose();
        Capture.Stop();
    }

    public string CurrentVersionText => AppVersionProvider.GetAppVersion(this.GetType().Assembly);
    public string LastCheckedText
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
        {
            // Shown in local time as hours and minutes only, or "never" before the first check.
            var last = UpdateCoordinator.LastUpdateCheckUtc;
            return last.HasValue
                ? last.Value.ToLocalTime().ToString("h:mm tt")
                : "never";
        }
    }

    public string UpdateStatusText => UpdateCoordinator.UpdateStatusText;

    public UpdateFlowState UpdateFlowState
    {
        get => _updateFlowState;
        // One flow-state change affects every busy flag, the action label and command, and the
        // can-execute state of all three update commands, so each is re-raised here.
        private set
        {
            Set(ref _updateFlowState, value);
            Notify(nameof(IsCheckingUpdates));
            Notify(nameof(IsDownloadingUpdate));
            Notify(nameof(IsUpdateBusy));
            Notify(nameof(UpdateActionLabel));
            Notify(nameof(UpdateActionCommand));
            Notify(nameof(UpdateStatusText));
            if (CheckForUpdatesCommand is RelayCommand checkCommand)
            {
                checkCommand.RaiseCanExecuteChanged();
            }

            if (OpenUpdateDownloadCommand is RelayCommand openCommand)
            {
                openCommand.RaiseCanExecuteChanged();
            }

            if (RestartToInstallCommand is RelayCommand restartCommand)
            {
                restartCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsCheckingUpdates => UpdateFlowState == UpdateFlowState.Checking;
    public bool IsDownloadingUpdate => UpdateFlowState == UpdateFlowState.Downloading;
    public bool IsUpdateBusy => IsCheckingUpdates || IsDownloadingUpdate;
    /// <summary>
    /// The file is checked on every read, so deleting the installer from disk switches the action
    /// back without any state change.
    /// </summary>
    public bool HasPendingInstaller => !string.IsNullOrWhiteSpace(UpdateCoordinator.PendingInstallerPath) &&
                                       File.Exists(UpdateCoordinator.PendingInstallerPath);

    /// <summary>
    /// The order matters: a running check or download wins, then a staged installer, then an
    /// available update. Otherwise the label offers a fresh check.
    /// </summary>
    public string UpdateActionLabel
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
        {
            if (UpdateFlowState == UpdateFlowState.Checking) return "Checking...";
            if (UpdateFlowState == UpdateFlowState.Downloading) return "Downloading...";
            if (HasPendingInstaller) return "Restart to Install";
            var response = UpdateCoordinator.LastUpdateResult;
            if (response?.Availability == UpdateAvailability.Available) return "Download Update";
            if (response != null) return "Check for Updates";
            return "Check for Updates";
        }
    }

    /// <summary>
    /// Mirrors UpdateActionLabel's order, so the button text and the command it runs always agree.
    /// </summary>
    public ICommand UpdateActionCommand
    {
        get
        {
            if (HasPendingInstaller)
            {
                return RestartToInstallCommand;
            }

            var response = UpdateCoordinator.LastUpdateResult;
            return response?.Availability == UpdateAvailability.Available
                ? OpenUpdateDownloadCommand
                : CheckForUpdatesCommand;
        }
    }

    /// <summary>
    /// The total may be unknown or zero; that reports 0 rather than dividing by it. Multiplying by
    /// 100L first keeps whole-number precision, e.g. 512 of 2048 bytes gives 51200 / 2048 = 25. The
    /// result is clamped to 0 through 100 in case the downloaded count exceeds the reported total.
    /// </summary>
    public int DownloadProgressPercent
    {
        get
        {
            var totalBytes = UpdateCoordinator.DownloadProgressTotalBytes.GetValueOrDefault();
            if (totalBytes <= 0) return 0;
            var percent = (int)(UpdateCoordinator.DownloadProgressBytesDownloaded * 100L / totalBytes);
            return percent < 0 ? 0 : percent > 100 ? 100 : percent;
        }
    }

    /// <summary>
    /// A missing or non-positive total means the download length is unknown, so an indeterminate
    /// progress display is expected.
    /// </summary>
    public bool HasDeterminateDownloadProgress
    {
        get
        {
            var totalBytes = UpdateCoordinator.DownloadProgressTotalBytes;
            return totalBytes.HasValue && totalBytes.Value > 0;
        }
    }

    /// <summary>
    /// With no known total, only the byte count is shown, because a percentage cannot be derived.
    /// </summary>
    public string DownloadProgressText
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
        {
            var totalBytes = UpdateCoordinator.DownloadProgressTotalBytes;
            var bytesDownloaded = UpdateCoordinator.DownloadProgressBytesDownloaded;
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                return $"Downloading update... {DownloadProgressPercent}% ({FormatBytes(bytesDownloaded)} / {FormatBytes(totalBytes.Value)})";
            }

            return $"Downloading update... ({FormatBytes(bytesDownloaded)})";
        }
    }
}
