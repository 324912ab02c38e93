/*
 * Runs the portable license activation flow and applies update-coordinator results to this view
 * model. EnsurePortableActivationAsync prompts for a key, activates it through Tier, and turns
 * each outcome into status text, a log entry and, for failures, a dialog. ApplyUpdateActionAsync
 * saves changed update state to Storage, raises property and command notifications, then shows any
 * status or dialog, and requests exit for a mandatory install only after all of that has finished.
 */
using System;
using System.Threading.Tasks;
using QualeNia.Core.Models;
using QualeNia.Core.Services;

namespace QualeNia.Core.ViewModels
{
    public abstract partial class MainViewModelBase<TSessionItem> : BaseViewModel, IDisposable
    {
        private async Task EnsurePortableActivationAsync()
        {
            var key = await PromptLicenseKeyAsync();
            // A blank or whitespace key ends the flow with no activation attempt and no status
            // change.
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            StatusText = "Activating license key...";

            ActivationResult result;
            try
            {
                result = await Tier.ActivateAsync(key);
            }
            #pragma warning disable CA1031
            catch (Exception ex)
            {
                ViewModelLog.Error("Failed to activate saved license key after restore", ex);
                result = ActivationResult.NetworkUnavailable;
            }
            #pragma warning restore CA1031

            switch (result)
            {
                case ActivationResult.Success:
                    // Pruning is started without being awaited; the continuation runs only if the
                    // task faults and logs its base exception, and the timeline refresh below does
                    // not wait for pruning.
                    _ = Storage
                        .PruneOldEventsAsync(true)
                        .ContinueWith(
                            t =>
                                ViewModelLog.Error(
                                    "PruneOldEventsAsync failed after activation",
                                    t.Exception?.GetBaseException()
                                ),
                            TaskContinuationOptions.OnlyOnFaulted
                        );
                    // Paid-state listeners are notified before the timeline is refreshed.
                    RaisePaidStateChanged();
                    StatusText = "License activated.";
                    ViewModelLog.Info("License key activated");
                    await RefreshTimelineAsync();
                    break;
                case ActivationResult.InvalidKey:
                    StatusText = "Settings_PortableKeyRequired";
                    ViewModelLog.Warn(
                        "Portable restored license key was rejected: "
                            + (Tier.LastActivationErrorMessage ?? "(no message)")
                    );
                    await ShowMessageAsync(
                        "Invalid license key",
                        "The license key was not accepted."
                    );
                    break;
                case ActivationResult.NetworkUnavailable:
                    StatusText = "Settings_PortableNetworkWarning";
                    ViewModelLog.Warn(
                        "Portable activation could not validate because activation service is unavailable"
                    );
                    await ShowMessageAsync(
                        "Common_PurchaseActivation",
                        "Settings_PortableNetworkWarning"
                    );
                    break;
                case ActivationResult.StoreUnavailable:
                    StatusText = "LicenseKey_StoreUnavailable";
                    ViewModelLog.Warn(
                        "Portable activation could not validate because the Mac App Store is unavailable"
                    );
                    // The store-unavailable case reuses the secure storage failure title and
                    // message for its dialog.
                    var (title, message) = GetSecureStorageFailureMessage();
                    await ShowMessageAsync(title, message);
                    // A result not listed here matches no case, so no dialog is shown and the
                    // status stays "Activating license key...".
                    break;
            }
        }

        private async Task ApplyUpdateActionAsync(UpdateCoordinatorAction action)
        {
            if (action.LastCheckChanged)
            {
                var lastUpdateCheckUtc = UpdateCoordinator.LastUpdateCheckUtc;
                // The timestamp is saved only when the coordinator holds one, but LastCheckedText
                // is notified either way.
                if (lastUpdateCheckUtc.HasValue)
                    Storage.SetLastUpdateCheckUtc(lastUpdateCheckUtc.Value);
                Notify(nameof(LastCheckedText));
            }

            if (action.PendingInstallerChanged)
            {
                // Path and hash are written together so the stored hash belongs to the stored
                // installer path.
                Storage.SetPendingUpdateInstallerPath(UpdateCoordinator.PendingInstallerPath);
                Storage.SetPendingUpdateInstallerSha256(
                    UpdateCoordinator.PendingInstallerSha256
                );
            }

            // These notifications run for every action, whatever its flags, so bound properties
            // re-read coordinator state.
            Notify("UpdateStatusText");
            Notify("IsUpdateAvailable");
            Notify("HasPendingUpdateInstaller");
            Notify("IsUpdateDownloadAvailable");
            Notify("IsRestartToInstallAvailable");

            // Only RelayCommand exposes RaiseCanExecuteChanged here; other command types are
            // skipped.
            if (OpenUpdateDownloadCommand is RelayCommand downloadCommand)
                downloadCommand.RaiseCanExecuteChanged();

            if (RestartToInstallCommand is RelayCommand restartCommand)
                restartCommand.RaiseCanExecuteChanged();

            // An empty or whitespace message leaves the previous status in place.
            if (!string.IsNullOrWhiteSpace(action.StatusMessage))
                StatusText = action.StatusMessage;

            if (!string.IsNullOrWhiteSpace(action.DialogMessage))
            {
                await ShowMessageAsync(
                    action.DialogTitle ?? "Common_UpdateCheck",
                    action.DialogMessage
                );
            }

            // The exit request comes last, after installer state is saved and any dialog has been
            // awaited.
            if (action.ShouldExitForMandatoryInstall)
            {
                RequestUpdateInstallExit();
            }
        }
    }
}
