/*
 * Runs update checks and installer downloads through two injected async delegates, and keeps the
 * outcome in its own mutable state: the last check, the pending installer's path and hash,
 * download progress and a status line. CheckForUpdatesAsync calls the check delegate and stores a
 * successful result. It then branches on availability into the up-to-date, available or mandatory
 * handlers, and the last two may download through DownloadAndTrackAsync. Each operation returns an
 * UpdateCoordinatorAction that tells the caller what changed, what to show and whether to exit.
 * DownloadLatestAsync reuses the stored check result, so it needs an earlier successful check in
 * this instance.
 */
using QualeNia.Core.Models;

namespace QualeNia.Core.Services;

public sealed class UpdateCoordinator
{
    public static class Messages
    {
        public const string NeverChecked = "Never checked";
        public const string CheckForUpdatesFirst = "Check for updates first.";
        public const string NoDownloadAvailableForRelease = "No download is available for this release.";
        public const string UpdateCheckFailedShort = "Update check failed.";
        public const string NoUpdatesFound = "No updates found.";
        public const string UpdateAvailableShort = "Update available.";
        /// <summary>
        /// Appended directly after status prefixes, so any separator between them has to come from
        /// the prefix itself.
        /// </summary>
        public const string UpdateDownloadedWillInstallOnExit = "Update downloaded. Restart QualeNia to install.";
        public const string UpdateDownloadFailedShort = "Update download failed.";
        /// <summary>
        /// Appended straight after the version number, which is why it starts with a space.
        /// </summary>
        public const string WaitingForConditionsSuffix = " (waiting for power/network conditions)";
    }

    /// <summary>
    /// Takes the current version, the channel and an optional state callback, in that order.
    /// </summary>
    private readonly Func<string, string, Action<UpdateFlowState>?, Task<UpdateOperationResult<UpdateCheckResult>>> _checkForUpdatesAsync;
    /// <summary>
    /// On success, the Value of the returned result is the downloaded installer's path.
    /// </summary>
    private readonly Func<UpdateCheckResult, Action<UpdateFlowState>?, Action<long, long?>?, Task<UpdateOperationResult<string>>> _downloadInstallerAsync;

    public DateTime? LastUpdateCheckUtc { get; private set; }
    public UpdateCheckResult? LastUpdateResult { get; private set; }
    public string? PendingInstallerPath { get; private set; }
    public string? PendingInstallerSha256 { get; private set; }
    /// <summary>
    /// Written by the progress wrapper in DownloadAndTrackAsync and reset to zero at the start of
    /// each download.
    /// </summary>
    public long DownloadProgressBytesDownloaded { get; private set; }
    public long? DownloadProgressTotalBytes { get; private set; }
    public string UpdateStatusText { get; private set; } = Messages.NeverChecked;

    public UpdateCoordinator(
        Func<string, string, Action<UpdateFlowState>?, Task<UpdateOperationResult<UpdateCheckResult>>> checkForUpdatesAsync,
        Func<UpdateCheckResult, Action<UpdateFlowState>?, Action<long, long?>?, Task<UpdateOperationResult<string>>> downloadInstallerAsync)
    {
        _checkForUpdatesAsync = checkForUpdatesAsync;
        _downloadInstallerAsync = downloadInstallerAsync;
    }

    /// <summary>
    /// Restores persisted state but not LastUpdateResult, so DownloadLatestAsync answers
    /// CheckForUpdatesFirst until a check succeeds. If the installer is missing, the status falls
    /// back to NeverChecked even when lastUpdateCheckUtc has a value.
    /// </summary>
    public void Initialize(
        DateTime? lastUpdateCheckUtc,
        string? pendingInstallerPath,
        string? pendingInstallerSha256,
        bool pendingInstallerExists,
        string pendingInstallerStatus)
    {
        LastUpdateCheckUtc = lastUpdateCheckUtc;
        PendingInstallerPath = pendingInstallerPath;
        PendingInstallerSha256 = pendingInstallerSha256;
        UpdateStatusText = pendingInstallerExists
            ? pendingInstallerStatus
            : Messages.NeverChecked;
    }

    public async Task<UpdateCoordinatorAction> CheckForUpdatesAsync(UpdateCoordinatorRequest request)
    {
        var checkResult = await _checkForUpdatesAsync(
            request.CurrentVersion,
            request.Channel,
            request.OnStateChanged);
        // A success with a null Value counts as a failure. LastUpdateCheckUtc and LastUpdateResult
        // are left as they were, so an earlier result can still be downloaded. Only user-initiated
        // checks get a message back, and LastCheckChanged stays false.
        if (!checkResult.IsSuccess || checkResult.Value is null)
        {
            UpdateStatusText = $"{Messages.UpdateCheckFailedShort} {checkResult.Error?.Message ?? "Unknown error."}";
            return new UpdateCoordinatorAction
            {
                StatusMessage = request.UserInitiated ? Messages.UpdateCheckFailedShort : null
            };
        }

        LastUpdateCheckUtc = DateTime.UtcNow;
        LastUpdateResult = checkResult.Value;

        // For an availability value not listed here, the time and result are already stored, but
        // the empty action reports no change.
        return checkResult.Value.Availability switch
        {
            UpdateAvailability.UpToDate => HandleUpToDate(request.UserInitiated, checkResult.Value),
            UpdateAvailability.Available => await HandleAvailableAsync(request, checkResult.Value),
            UpdateAvailability.Mandatory => await HandleMandatoryAsync(request, checkResult.Value),
            _ => new UpdateCoordinatorAction()
        };
    }

    public async Task<UpdateCoordinatorAction> DownloadLatestAsync(Action<UpdateFlowState>? onStateChanged, Action<long, long?>? onProgress = null)
    {
        // The guards run in order: no check yet, then already current, then no URL. Available and
        // Mandatory results both pass through.
        if (LastUpdateResult is null)
        {
            UpdateStatusText = Messages.CheckForUpdatesFirst;
            return new UpdateCoordinatorAction();
        }

        if (LastUpdateResult.Availability == UpdateAvailability.UpToDate)
        {
            UpdateStatusText = $"Already up to date: v{LastUpdateResult.Response.LatestVersion}.";
            return new UpdateCoordinatorAction();
        }

        if (string.IsNullOrWhiteSpace(LastUpdateResult.Response.DownloadUrl))
        {
            UpdateStatusText = Messages.NoDownloadAvailableForRelease;
            return new UpdateCoordinatorAction();
        }

        // Passing true puts the download error text into the status; fallbackStatus is used only
        // when the failure carries no Error.
        return await DownloadAndTrackAsync(
            LastUpdateResult,
            onStateChanged,
            onProgress,
            $"{Messages.UpdateAvailableShort} ",
            Messages.UpdateDownloadFailedShort,
            surfaceErrorInStatus: true);
    }

    /// <summary>
    /// Clears the path and hash so a launched installer is no longer pending; the status text is
    /// left alone.
    /// </summary>
    public void MarkPendingInstallerLaunched()
    {
        PendingInstallerPath = null;
        PendingInstallerSha256 = null;
    }

    /// <summary>
    /// The status always names the latest version, but the toast-style message appears only for
    /// user-initiated checks.
    /// </summary>
    private UpdateCoordinatorAction HandleUpToDate(bool userInitiated, UpdateCheckResult result)
    {
        UpdateStatusText = $"QualeNia v{result.Response.LatestVersion} is current.";
        return new UpdateCoordinatorAction
        {
            LastCheckChanged = true,
            StatusMessage = userInitiated ? Messages.NoUpdatesFound : null
        };
    }

    private async Task<UpdateCoordinatorAction> HandleAvailableAsync(UpdateCoordinatorRequest request, UpdateCheckResult result)
    {
        // With auto-update off, the message is returned even for background checks, unlike the
        // up-to-date case.
        if (!request.AutoUpdateEnabled)
        {
            UpdateStatusText = $"Update available: v{result.Response.LatestVersion}";
            return new UpdateCoordinatorAction
            {
                LastCheckChanged = true,
                StatusMessage = Messages.UpdateAvailableShort
            };
        }

        // When background conditions aren't met, no message is returned; only the status text
        // records the wait.
        if (!request.CanDownloadInBackground)
        {
            UpdateStatusText = $"Update available: v{result.Response.LatestVersion}{Messages.WaitingForConditionsSuffix}";
            return new UpdateCoordinatorAction
            {
                LastCheckChanged = true
            };
        }

        // surfaceErrorInStatus defaults to false, so on failure the status reverts to "Update
        // available: vX". The helper's failure message is dropped, so failures return a null
        // StatusMessage here.
        var downloadResult = await DownloadAndTrackAsync(
            result,
            request.OnStateChanged,
            request.OnProgress,
            $"Downloaded update v{result.Response.LatestVersion}.",
            $"Update available: v{result.Response.LatestVersion}");

        return new UpdateCoordinatorAction
        {
            LastCheckChanged = true,
            PendingInstallerChanged = downloadResult.PendingInstallerChanged,
            StatusMessage = downloadResult.PendingInstallerChanged ? Messages.UpdateDownloadedWillInstallOnExit : null
        };
    }

    /// <summary>
    /// Unlike the available path, this path ignores CanDownloadInBackground and downloads whenever
    /// auto-update is on.
    /// </summary>
    private async Task<UpdateCoordinatorAction> HandleMandatoryAsync(UpdateCoordinatorRequest request, UpdateCheckResult result)
    {
        // Built from the result's own version properties, while the status lines below read from
        // result.Response.
        var versionSummary = $"Installed v{result.CurrentVersion} but v{result.MinSupportedVersion}+ is required. Latest is v{result.LatestVersion}";

        // DialogTitle is set only on this branch.
        if (!request.AutoUpdateEnabled)
        {
            UpdateStatusText = $"Required update v{result.Response.MinSupportedVersion}+ available.";
            return new UpdateCoordinatorAction
            {
                LastCheckChanged = true,
                DialogTitle = "Required Update",
                DialogMessage = $"{versionSummary}. Check for updates to download it."
            };
        }

        var downloadResult = await DownloadAndTrackAsync(
            result,
            request.OnStateChanged,
            request.OnProgress,
            $"Downloaded required update v{result.Response.LatestVersion}.",
            $"Required update v{result.Response.MinSupportedVersion}+.",
            surfaceErrorInStatus: false);

        // The helper's status is replaced here, and its failure message, including any error text,
        // is passed on to the caller.
        if (!downloadResult.PendingInstallerChanged)
        {
            UpdateStatusText = $"Required update v{result.Response.MinSupportedVersion}+ could not be downloaded.";
            return new UpdateCoordinatorAction
            {
                LastCheckChanged = true,
                DialogMessage = $"{versionSummary}. The download failed.",
                StatusMessage = downloadResult.StatusMessage
            };
        }

        // Overwrites the status set by the helper and tells the caller to exit so the installer
        // can run.
        UpdateStatusText = $"Downloaded required update v{result.Response.LatestVersion}.{Messages.UpdateDownloadedWillInstallOnExit}";
        return new UpdateCoordinatorAction
        {
            LastCheckChanged = true,
            PendingInstallerChanged = downloadResult.PendingInstallerChanged,
            DialogMessage = $"{versionSummary}. QualeNia will close to install the update.",
            ShouldExitForMandatoryInstall = true
        };
    }

    /// <summary>
    /// Progress is zeroed before the delegate runs, so values from an earlier download don't show.
    /// After a failure the fields keep their last reported values.
    /// </summary>
    private async Task<UpdateCoordinatorAction> DownloadAndTrackAsync(
        UpdateCheckResult result,
        Action<UpdateFlowState>? onStateChanged,
        Action<long, long?>? onProgress,
        string statusPrefix,
        string fallbackStatus,
        bool surfaceErrorInStatus = false)
    {
        DownloadProgressBytesDownloaded = 0;
        DownloadProgressTotalBytes = null;
        // Records each report on this instance before forwarding it to the caller's optional
        // callback.
        Action<long, long?> trackedProgress = (bytesDownloaded, totalBytes) =>
        {
            DownloadProgressBytesDownloaded = bytesDownloaded;
            DownloadProgressTotalBytes = totalBytes;
            onProgress?.Invoke(bytesDownloaded, totalBytes);
        };

        var downloadResult = await _downloadInstallerAsync(result, onStateChanged, trackedProgress);
        // Success needs both IsSuccess and a non-blank path.
        if (downloadResult.IsSuccess && !string.IsNullOrWhiteSpace(downloadResult.Value))
        {
            PendingInstallerPath = downloadResult.Value;
            // The hash comes from the check response, not from the downloaded file.
            PendingInstallerSha256 = result.Response.Sha256;
            UpdateStatusText = $"{statusPrefix}{Messages.UpdateDownloadedWillInstallOnExit}";

            // Callers merge this into their own action and add LastCheckChanged themselves.
            return new UpdateCoordinatorAction
            {
                PendingInstallerChanged = true
            };
        }

        // For example, with surfacing on and the error "timeout", the status becomes "Update
        // download failed. timeout"; otherwise it is fallbackStatus.
        UpdateStatusText = surfaceErrorInStatus && downloadResult.Error is not null
            ? $"{Messages.UpdateDownloadFailedShort} {downloadResult.Error.Message}"
            : fallbackStatus;

        // The returned message always reports the failure, whatever surfaceErrorInStatus is, and
        // includes the error text when there is one.
        return new UpdateCoordinatorAction
        {
            StatusMessage = downloadResult.Error is null
                ? Messages.UpdateDownloadFailedShort
                : $"{Messages.UpdateDownloadFailedShort} {downloadResult.Error.Message}"
        };
    }
}
