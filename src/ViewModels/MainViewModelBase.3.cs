using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using QualeNia.Core.Models;
using QualeNia.Core.Services;
using QualeNia.Core.Stores;

namespace QualeNia.Core.ViewModels;

/// <summary>
/// Shared ViewModel logic for Summary + Activity page sync.
/// Each platform's MainViewModel inherits from this and provides platform-specific
/// TSessionItem type, DateChanged, RecordingChanged, OnSummaryLoaded, OnActivitiesLoaded.
/// </summary>
public abstract partial class MainViewModelBase<TSessionItem> : BaseViewModel, IDisposable
{
    private bool _disposed;

    public ObservableCollection<string> DayOptions { get; } = new();
    public ObservableCollection<Favourite> Favourites { get; } = new();
    public ObservableCollection<TSessionItem> TimelineItems { get; } = new();

    public void Dispose()
    {
        // Calling Dispose again would unsubscribe twice, so the flag makes later calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _engine.EventCaptured -= OnEventCaptured;
    }

    /// <summary>Called when a new event arrives. Do NOT call this from platform MainViewModel.</summary>
    protected virtual void OnEventCaptured(ActivityEvent ev) => RefreshCurrentPage();

    private string _selectedDay = "";
    public string SelectedDay
    {
        get => _selectedDay;
        set
        {
            // SetProperty returns false when the value is unchanged, so selecting the same day
            // again skips the status update and the reload.
            if (SetProperty(ref _selectedDay, value))
            {
                UpdateDateStatus(value);
                DateChanged(value);
                // A reload runs only once a real page has been opened; "No Data" and "Recording"
                // are skipped here, and the reload is not awaited, so a fast day change can start
                // overlapping loads.
                if (!string.IsNullOrWhiteSpace(value) && _currentPage is not ("No Data" or "Recording"))
                    _ = LoadCurrentPageAsync(_currentPage, forceReload: true);
            }
        }
    }

    private string _currentWeekday = "Data";
    public string CurrentWeekday { get => _currentWeekday; set => SetProperty(ref _currentWeekday, value); }

    private string _dateStatus = "";
    public string DateStatus { get => _dateStatus; set => SetProperty(ref _dateStatus, value); }

    /// <summary>Update CurrentWeekday + DateStatus from CurrentActiveDay.</summary>
    protected void UpdateDateStatus(string? day)
    {
        // An empty or unparseable day leaves no date to step from, so the status resets and the
        // next button is disabled.
        if (string.IsNullOrEmpty(day) || !DateTime.TryParse(day, out var dt))
        {
            CurrentWeekday = "No Data";
            DateStatus = "Not recording";
            CanGoNext = false;
            return;
        }
        CurrentWeekday = dt.ToString("ddd");

        var today = DateTime.Now.Date;
        var result = _store.GetNearestDay(today);
        var nearest = result?.Date.Date ?? today;
        // The distance is measured from the nearest recorded day to today rather than from today
        // itself, so an idle gap does not inflate it. Example: nearest day is the 10th and the
        // selected day is the 7th, giving "3 days ago".
        var diffDays = (nearest - dt.Date).Days;
        DateStatus = diffDays switch
        {
            0 => "Today",
            1 => "Yesterday",
            _ when diffDays > 0 => $"{diffDays} days ago",
            _ => $"In {-diffDays} days"
        };

        var dtDate = dt.Date;
        // Moving forward needs a past day and a later recorded day; the date check rejects a
        // lookup that returns the same day or an earlier one.
        CanGoNext = dtDate < today && _store.GetNearestNextDay(dtDate) is { } nextResult && nextResult.Date > dtDate;
    }

    // ── Current page tracking ──

    protected string _currentPage = "No Data";

    /// <summary>Subclass calls this on DateChanged to load the current tab's data.</summary>
    protected Task LoadCurrentPageAsync(string page, bool forceReload = false)
    {
        // The page is recorded before loading starts, so later events and day changes reload this
        // page even if this load fails.
        _currentPage = page;
        return LoadPageAsync(page, forceReload);
    }

    /// <summary>Re-run the current page's load (for new events arriving).</summary>
    public void RefreshCurrentPage()
    {
        // This is fire-and-forget: exceptions from the load are not observed here.
        _ = LoadCurrentPageAsync(_currentPage, forceReload: true);
    }

    /// <summary>Subclass must handle loading each named page type.</summary>
    protected abstract Task LoadPageAsync(string page, bool forceReload);

    // ── Status (LCD) ──

    private string _statusDisplay = "...";
    public string StatusDisplay { get => _statusDisplay; set => SetProperty(ref _statusDisplay, value); }

    private string _statusDetail = "";
    public string StatusDetail { get => _statusDetail; set => SetProperty(ref _statusDetail, value); }

    protected readonly ActivityEngine _engine;
    protected readonly ActivityStore _store;

    protected MainViewModelBase(ActivityEngine engine, IDataPathService dataPath, ILiveStore liveStore, ActivityStore store)
    {
        _engine = engine;
        _dataPath = dataPath;
        _liveStore = liveStore;
        _store = store;
        // This subscription is removed only in Dispose; until then the engine keeps this view
        // model alive and keeps delivering events to it.
        _engine.EventCaptured += OnEventCaptured;

        GoPrevCommand = new AsyncRelayCommand(async () => await NavigateDayAsync(-1));
        GoNextCommand = new AsyncRelayCommand(async () => await NavigateDayAsync(1));
        GoTodayCommand = new AsyncRelayCommand(async () => await GoTodayAsync());
        ActivateLicenseCommand = new AsyncRelayCommand(async () => await ActivateLicenseAsync());
        CheckForUpdatesCommand = new AsyncRelayCommand(async () => await CheckForUpdatesAsync(true));
        DownloadLatestUpdateCommand = new AsyncRelayCommand(async () => await DownloadLatestUpdateAsync());
        ExportCsvCommand = new AsyncRelayCommand(async () => await ExportCsvAsync());
        OpenDiagnosticsCommand = new AsyncRelayCommand(async () => await OpenDiagnosticsAsync());
    }

    // ── Commands ──

    public ICommand GoPrevCommand { get; }
    public ICommand GoNextCommand { get; }
    public ICommand GoTodayCommand { get; }
    public ICommand ActivateLicenseCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand DownloadLatestUpdateCommand { get; }
    public ICommand ExportCsvCommand { get; }
    public ICommand OpenDiagnosticsCommand { get; }

    public async Task GoTodayAsync()
    {
        // The day is set before the day list loads, so the setter's status update and page reload
        // run against the list as it stood before that load.
        SelectedDay = DateTime.Now.ToString("yyyy-MM-dd");
        await LoadDaysAsync();
    }

    private bool _canActivateLicense;
    public bool CanActivateLicense { get => _canActivateLicense; set => SetProperty(ref _canActivateLicense, value); }

    public async Task ActivateLicenseAsync()
    {
        var key = await AskForLicenseKeyAsync();
        // Whitespace counts as cancelling, the same as an empty key.
        if (string.IsNullOrWhiteSpace(key))
        {
            SetStatusMessage("License activation cancelled.");
            return;
        }

        // The key sent to the service is never empty; blank input returns earlier as a
        // cancellation.
        var result = await _licenseService.ActivateAsync(key, _engine.DeviceId, _engine.MachineName);

        if (result.Success)
        {
            _dataPath.ShowCompletionNotification("License Activated",
                $"Activated successfully! {result.Message}");
            ((AppConfig)_config).ActivationStatus = "activated";
        }
        else
        {
            SetStatusMessage(result.Message ?? "Activation failed. Please check your key.");
        }
    }

    public async Task CheckForUpdatesAsync(bool userInitiated)
    {
        var result = await _updateService.CheckForUpdatesAsync();
        // An update without a download URL falls through to the failure branch instead of the
        // up-to-date branch.
        if (result.HasUpdate && !string.IsNullOrEmpty(result.DownloadUrl))
        {
            var version = result.LatestVersion ?? "new version";
            // A found update is downloaded straight away, so checking and downloading happen in
            // one step.
            var downloadResult = await _updateService.DownloadLatestUpdateAsync();
            if (downloadResult.Success)
            {
                _dataPath.ShowCompletionNotification("Update Available",
                    $"Version {version} downloaded. Please restart QualeNia.");
            }
            else
            {
                _dataPath.ShowCompletionNotification("Update Available",
                    $"Version {version} is available but download failed.");
            }
        }
        else if (!result.HasUpdate)
        {
            _dataPath.ShowCompletionNotification("Up to Date",
                $"You have the latest version ({result.CurrentVersion}).");
        }
        else
        {
            _dataPath.ShowCompletionNotification("Update Check Failed",
                "Could not check for updates. Please try again later.");
        }
    }

    public async Task DownloadLatestUpdateAsync()
    {
        var result = await _updateService.DownloadLatestUpdateAsync();
        if (result.Success)
        {
            _dataPath.ShowCompletionNotification("Update Downloaded",
                $"Version {result.DownloadedVersion} downloaded. Please restart QualeNia.");
        }
        else
        {
            _dataPath.ShowCompletionNotification("Update Failed",
                "Could not download update. Please try again later.");
        }
    }

    public async Task ExportCsvAsync()
    {
        await ExportCsv();
    }

    public async Task ExportQualeNiaRecordingsAsync()
    {
        await ExportQualeNiaRecordings();
    }

    public async Task OpenDiagnosticsAsync()
    {
        var reports = await _snapshotService.GetAvailableReportsAsync();

        // An empty list shows a status message instead of a notification.
        if (reports.Count == 0)
        {
            SetStatusMessage("No snapshot reports found.");
            return;
        }

        // Only the first report is used; this relies on the order in which the service returns the
        // reports.
        var latest = reports[0];

        if (CanExportToClipboard)
        {
            await CopyReportContentToClipboard(latest);
        }
        else
        {
            _dataPath.ShowCompletionNotification("Diagnostics Report Saved",
                $"Latest report open from: {latest}");
        }
    }

    private async Task CopyReportContentToClipboard(string reportFileName)
    {
        await _snapshotService.CopyReportContentToClipboardAsync(reportFileName);
    }

    protected abstract bool CanExportToClipboard { get; }

    private void SetStatusMessage(string message)
    {
        StatusDisplay = message;
    }
}
