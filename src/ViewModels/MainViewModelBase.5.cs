/*
 * Runs the update check and download flow, a manual refresh that first lets the user edit category
 * rules, and the orderly stop of capture. Both update methods return at once while an update is
 * busy, hand state and progress callbacks to the coordinator, and pass its returned action to
 * ApplyUpdateActionAsync; on an exception they log it and set the flow to Failed. The refresh
 * saves edited rules to storage and to the live rule set before reloading the timeline. Stopping
 * quiets producers, waits on any in-flight refresh, then stops capture.
 */
using QualeNia.Core.Models;

namespace QualeNia.Core.ViewModels;

/// <summary>
/// Shared main-window view model logic between PLAN-014 (Windows) and PLAN-005 (macOS).
/// Platform-specific startup, tray, permissions, hotkeys stay in subclasses or platform projects.
/// </summary>
public abstract partial class MainViewModelBase<TSessionItem> : BaseViewModel, IDisposable
{
    protected async Task RunCheckUpdatesAsync(bool userInitiated)
    {
        // A second check while one is busy is dropped, not queued.
        if (IsUpdateBusy)
        {
            return;
        }

        try
        {
            UpdateCoordinatorAction action = await UpdateCoordinator.CheckForUpdatesAsync(new UpdateCoordinatorRequest
            {
                CurrentVersion = CurrentVersionText,
                Channel = UpdateChannel,
                AutoUpdateEnabled = AutoUpdateEnabled,
                UserInitiated = userInitiated,
                CanDownloadInBackground = CanDownloadInBackground(),
                OnStateChanged = OnUpdateStateChanged,
                OnProgress = OnUpdateDownloadProgress
            });
            await ApplyUpdateActionAsync(action);
        }
        catch (Exception ex)
        {
            ViewModelLog.Error(nameof(RunCheckUpdatesAsync), ex);
            // A background check fails quietly in the status text; only a user-started one also
            // raises a notification.
            UpdateFlowState = UpdateFlowState.Failed;
            StatusText = Loc.t("Updater_CheckFailed");
            if (userInitiated)
            {
                Notify(Loc.t("Updater_NotifyFailed"));
            }
        }
    }

    protected async Task RunDownloadLatestUpdateAsync()
    {
        if (IsUpdateBusy)
        {
            return;
        }

        try
        {
            UpdateCoordinatorAction action = await UpdateCoordinator.DownloadLatestAsync(
                OnUpdateStateChanged,
                OnUpdateDownloadProgress);
            await ApplyUpdateActionAsync(action);
            // The prompt is offered only when a new installer was stored and no mandatory install
            // is already exiting the app.
            if (action.PendingInstallerChanged && !action.ShouldExitForMandatoryInstall)
            {
                // Falls back to a localized placeholder when no last result is held.
                string downloadedVersion = UpdateCoordinator.LastUpdateResult?.Response.LatestVersion
                    ?? Loc.t("Update_UnknownVersion");
                if (await PromptUpdateDownloadedAsync(downloadedVersion))
                {
                    RequestUpdateInstallExit();
                }
            }
        }
        catch (Exception ex)
        {
            ViewModelLog.Error(nameof(RunDownloadLatestUpdateAsync), ex);
            UpdateFlowState = UpdateFlowState.Failed;
            Notify(Loc.t("Updater_DownloadFailed"));
        }
    }

    /// <summary>Manual refresh with PLAN-011 category prompt; commits the updated category rules.</summary>
    protected async Task RunRefreshWithCategoryPromptAsync()
    {
        Dictionary<string, AppCategory> beforeDomains = Storage.GetDomainCategoryRules();
        Dictionary<string, AppCategory> beforeProcesses = Storage.GetProcessCategoryRules();
        // A null result means the user cancelled, so neither storage nor live rules change.
        CategoryConfigResult? prompt = await PromptCategoryConfigAsync(beforeDomains, beforeProcesses, Tier.IsFree);
        if (prompt is null)
        {
            return;
        }

        // Storage and the live rule set are both updated, so the next refresh classifies with the
        // new rules.
        Storage.SetDomainCategoryRules(prompt.UpdatedDomainRules);
        Storage.SetProcessCategoryRules(prompt.UpdatedProcessRules);
        CategoryRules.SetDomainRules(prompt.UpdatedDomainRules);
        CategoryRules.SetProcessRules(prompt.UpdatedProcessRules);
        StatusText = UiText.RefreshingDataShort;
        await RefreshTimelineAsync();
    }

    /// <summary>
    /// Drains in-flight work (pending refresh) then stops the capture loop.
    /// Subclasses should override <see cref="OnDrainStopProducers"/> to quiesce producers
    /// (platform timer, CancellationTokenSource) first, then chain into the base via
    /// <c>await base.DrainAndStopCaptureAsync();</c>.
    /// </summary>
    protected virtual async Task DrainAndStopCaptureAsync()
    {
        // Producers stop first so no new refresh can start after the in-flight one is read.
        OnDrainStopProducers();

        // Volatile read takes the refresh task as it stands now, without a stale cached value.
        Task? refresh = Volatile.Read(in _inFlightRefresh);
        try
        {
            // A null task or a faulted refresh both end in the empty catch, so capture still
            // stops.
            await refresh!;
        }
        catch
        {
            // best-effort drain
        }

        Capture.Stop();
        // Yields so the stop can settle before the caller goes on.
        await Task.Yield();
    }
}
