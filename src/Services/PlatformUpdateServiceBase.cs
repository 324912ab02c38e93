using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using QualeNia.Core.Models;
using QualeNia.Core.ViewModels;

namespace QualeNia.Core.Services;

/// <summary>
/// Shared macOS / Linux update service. This base class drives the common
/// flow (check → download → SHA verify → launch or swap) and leaves the
/// platform-specific pieces to subclasses via <see cref="PlatformId"/>,
/// <see cref="InstallerExtension"/>, <see cref="ExtractedBundleName"/>,
/// <see cref="InstallTargetPath"/>, <see cref="LaunchAtomicSwap"/> and
/// <see cref="LaunchInstallerCore"/>.
/// </summary>
public abstract class PlatformUpdateServiceBase : IDisposable
{
    private readonly UpdateClient _client = new(null, "QualeNia");

    /// <summary>
    /// Channel sent with the update-check request when the caller supplies none.
    /// </summary>
    private const string DefaultChannel = "stable";

    /// <summary>
    /// Server-side platform identifier sent with every update-check request.
    /// </summary>
    protected abstract string PlatformId { get; }

    /// <summary>
    /// File extension appended to the name of a downloaded installer.
    /// </summary>
    protected abstract string InstallerExtension { get; }

    /// <summary>
    /// Name of the bundle the downloaded channel zip is expected to extract to.
    /// </summary>
    protected abstract string ExtractedBundleName { get; }

    /// <summary>
    /// Hands an extracted bundle to the platform-specific swap helper, which
    /// replaces the installed copy at <paramref name="installTargetPath"/>.
    /// </summary>
    protected abstract void LaunchAtomicSwap(string extractedBundlePath, string installTargetPath);

    /// <summary>
    /// Filesystem path the extracted bundle is swapped into. Subclasses return
    /// the absolute target.
    /// </summary>
    protected abstract string InstallTargetPath { get; }

    /// <summary>
    /// Opens the verified installer at <paramref name="installerPath"/> with the
    /// platform's launcher.
    /// </summary>
    protected abstract void LaunchInstallerCore(string installerPath);

    /// <summary>
    /// Per-user directory that downloaded installers are stored in.
    /// </summary>
    public static string UpdatesDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QualeNia",
        "updates");

    /// <summary>
    /// Sweeps stale update installers from <see cref="UpdatesDirectory"/>.
    /// Everything that could still be in use is spared:
    /// <paramref name="currentPendingPath"/>, any directory containing it, and
    /// anything modified within <paramref name="maxAge"/> (a concurrent or
    /// still-pending download). Best-effort — entries that cannot be removed
    /// are recorded and skipped, not fatal.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void CleanupStaleInstallers(string? currentPendingPath, TimeSpan maxAge)
    {
        var directory = UpdatesDirectory;
        if (!Directory.Exists(directory))
            return;

        // Anything written at or after this instant is skipped; a maxAge of zero still spares
        // entries stamped exactly now.
        var cutoff = DateTime.UtcNow - maxAge;
        // With no pending path, nothing is protected by name and only age decides.
        var protectedPath = string.IsNullOrWhiteSpace(currentPendingPath)
            ? null
            : Path.GetFullPath(currentPendingPath);

        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            try
            {
                var full = Path.GetFullPath(path);
                // The trailing separator keeps a sibling such as "QualeNia-2" from counting as a
                // parent of "QualeNia-2.1/…"; only a real containing directory is spared.
                if (protectedPath is not null
                    && (string.Equals(full, protectedPath, StringComparison.OrdinalIgnoreCase)
                        || protectedPath.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    continue; // still pending, or contains the pending installer

                // A directory is an extracted bundle and is removed with its contents; anything
                // else is treated as a single installer file.
                var isDir = Directory.Exists(path);
                var modified = isDir
                    ? Directory.GetLastWriteTimeUtc(path)
                    : File.GetLastWriteTimeUtc(path);
                if (modified >= cutoff)
                    continue; // recent — may belong to a concurrent download

                if (isDir)
                    Directory.Delete(path, recursive: true);
                else
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                // Locked or in use. Leave it for a later sweep.
                DiagnosticsService.RecordFailure(
                    "update_installer_cleanup",
                    "Could not remove a stale update installer",
                    ex,
                    path);
            }
        }
    }

    /// <summary>
    /// Installs a downloaded update. An extracted bundle directory is handed
    /// to <see cref="LaunchAtomicSwap"/>; an installer file is re-verified
    /// against <paramref name="expectedSha256Hex"/> and then opened through
    /// <see cref="LaunchInstallerCore"/>.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool LaunchInstaller(string installerPath, string expectedSha256Hex)
    {
        // The download flow already hashed and verified the installer, but the
        // updates directory is user-writable, so a local process holding the
        // user's rights could replace the verified file between the two checks.
        // Re-hashing from a held handle raises tampering to the same bar as the
        // download.

        if (string.IsNullOrWhiteSpace(installerPath))
        {
            ViewModelLog.Warn("LaunchInstaller: missing installer path");
            return false;
        }

        // An extracted bundle is not hashed here; it goes to the swap helper as is.
        if (Directory.Exists(installerPath))
        {
            try
            {
                // The helper replaces the installed copy, so a failure leaves the current install
                // in place and returns false.
                LaunchAtomicSwap(installerPath, InstallTargetPath);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticsService.RecordFailure(
                    "update_launch_helper",
                    "Could not launch macOS atomic-swap helper",
                    ex,
                    installerPath);
                return false;
            }
        }

        // Checked before the hash so a missing file is logged as missing rather than as a hashing
        // failure.
        if (!File.Exists(installerPath))
        {
            ViewModelLog.Warn("LaunchInstaller: downloaded installer missing: " + installerPath);
            return false;
        }

        // Without an expected hash the file is never launched; there is no unverified fallback.
        if (string.IsNullOrWhiteSpace(expectedSha256Hex))
        {
            DiagnosticsService.RecordFailure(
                "update_launch",
                "Update installer could not be verified before launch",
                null,
                "missing_sha256");
            return false;
        }

        byte[] expected;
        try
        {
            // Mixed case is accepted; odd length or non-hex characters throw FormatException.
            expected = Convert.FromHexString(expectedSha256Hex);
        }
        catch (FormatException)
        {
            DiagnosticsService.RecordFailure("update_launch", "Update expected SHA-256 is malformed", null, expectedSha256Hex);
            return false;
        }

        FileStream? pinned = null;
        string? stagingDir = null;
        try
        {
            // Close the window between the hash check and the platform launch:
            //   1. Open the downloaded file read-only and stream-hash from that
            //      exact handle (never re-open by path).
            //   2. On macOS / Linux, copy that hashed content to a private,
            //      current-user-only temp directory and launch the copy.
            //   3. Elsewhere, keep the handle open while the launcher starts.
            pinned = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] actual;
            try
            {
                actual = SHA256.HashData(pinned);
            }
            catch (Exception ex)
            {
                DiagnosticsService.RecordFailure(
                    "update_launch",
                    "Could not hash the update installer before launch",
                    ex,
                    installerPath);
                return false;
            }

            // The comparison takes the same time wherever the bytes differ. A hex string of the
            // wrong length decodes to a byte array of another size, which never matches here.
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                DiagnosticsService.RecordFailure(
                    "update_launch",
                    "Verified update changed before launch",
                    null,
                    $"expected={expectedSha256Hex}; actual={Convert.ToHexString(actual)}");
                // The handle is released first, so the delete is not blocked and the finally block
                // does not sleep for a rejected file.
                pinned.Dispose();
                pinned = null;
                try
                {
                    // Discard the tampered download.
                    File.Delete(installerPath);
                }
                catch { /* best-effort */ }
                return false;
            }

            // Off macOS and Linux the original path is launched while the handle below is still
            // held open.
            var pinnedPath = installerPath;
            if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            {
                // Per-run, randomly named staging directory, so another local
                // process cannot pre-create or redirect the launched file.
                var staging = Directory.CreateTempSubdirectory("qualenia-update-");
                // Kept only locally; the staging directory is not removed afterwards, since the
                // launched installer may still be reading it.
                stagingDir = staging.FullName;
                var fileName = Path.GetFileName(installerPath);
                pinnedPath = Path.Combine(stagingDir, fileName);
                // The hash read the stream to its end, so it must be rewound before copying, or
                // the staged copy would be empty.
                pinned.Position = 0;
                // CreateNew fails if the name already exists in the fresh directory, so a file
                // planted there is never overwritten and launched.
                using (var runCopy = new FileStream(pinnedPath, FileMode.CreateNew, FileAccess.Write))
                {
                    pinned.CopyTo(runCopy);
                }

                // Make the private copy and its directory read-only for this user.
                File.SetUnixFileMode(pinnedPath, UnixFileMode.UserRead);
                // Execute is kept on the directory so the launcher can still reach the file by
                // path; write is dropped so the copy cannot be swapped out.
                File.SetUnixFileMode(stagingDir, UnixFileMode.UserExecute | UnixFileMode.UserRead);
            }

            try
            {
                // On macOS and Linux this is the private copy, not the file in the updates
                // directory.
                LaunchInstallerCore(pinnedPath);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticsService.RecordFailure("update_launch", "Could not trigger the update installer", ex, pinnedPath);
                return false;
            }
        }
        finally
        {
            // Reached on every return after the file was opened, including launch failures, so the
            // handle is always closed.
            if (pinned is not null)
            {
                // Give the launcher a moment to open the file while it is still held.
                try { Thread.Sleep(250); }
                catch { /* ignore */ }
                pinned.Dispose();
            }
        }
    }

    /// <summary>
    /// Releases <see cref="_client"/>.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls are no-ops, so the client is disposed only once.
        if (_disposed)
            return;

        _disposed = true;
        _client.Dispose();
    }

    private bool _disposed;

    /// <summary>
    /// Checks whether a newer release is available for the current
    /// platform, optionally notifying a callback as the check
    /// progresses.
    /// </summary>
    /// <param name="currentVersion">
    /// The installed version string.
    /// </param>
    /// <param name="channel">
    /// Optional update channel sent with the update-check request,
    /// trimmed and lower-cased. Defaults to <c>"stable"</c> when
    /// <see langword="null"/> or whitespace.
    /// </param>
    /// <param name="onStateChanged">
    /// Optional callback fired on every state transition.
    /// </param>
    /// <returns>
    /// The flow's result as reported by the update client.
    /// </returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Task<UpdateOperationResult<UpdateCheckResult>> CheckForUpdatesAsync(
        string currentVersion,
        string? channel = null,
        Action<UpdateFlowState>? onStateChanged = null)
    {
        // Example: "  Beta " is sent as "beta"; null, "" or "   " become "stable".
        var effectiveChannel = string.IsNullOrWhiteSpace(channel)
            ? DefaultChannel
            : channel.Trim().ToLowerInvariant();
        return _client.CheckForUpdatesAsync(PlatformId, currentVersion, effectiveChannel, onStateChanged);
    }

    /// <summary>
    /// Downloads the release identified by the supplied
    /// <paramref name="result"/> to <see cref="UpdatesDirectory"/>,
    /// optionally streaming progress to a callback. When the release
    /// offers a zip channel, the zip is downloaded and extracted.
    /// </summary>
    /// <param name="result">
    /// The populated <see cref="UpdateCheckResult"/> from
    /// <see cref="CheckForUpdatesAsync"/>.
    /// </param>
    /// <param name="onStateChanged">
    /// Optional callback fired on every state transition.
    /// </param>
    /// <param name="onProgress">
    /// Optional callback fired with the cumulative byte count and,
    /// when known, the total expected byte count.
    /// </param>
    /// <returns>
    /// The download result; a failed result when the release has no
    /// download URL.
    /// </returns>
    public async Task<UpdateOperationResult<string?>> DownloadInstallerAsync(
        UpdateCheckResult result,
        Action<UpdateFlowState>? onStateChanged = null,
        Action<long, long?>? onProgress = null)
    {
        // Created up front so both the raw installer and the zip can be written whether or not
        // cleanup has removed the directory.
        Directory.CreateDirectory(UpdatesDirectory);

        // The zip channel takes precedence; DownloadUrl is only consulted when no zip is offered.
        if (!result.Response.HasZipChannel)
        {
            if (string.IsNullOrWhiteSpace(result.Response.DownloadUrl))
            {
                return new UpdateOperationResult<string?>
                {
                    State = UpdateFlowState.Failed,
                    Error = new InvalidOperationException("The update response has no download URL."),
                };
            }

            // Example: version 2.4.1 with extension ".dmg" gives "QualeNia-2.4.1.dmg". A repeated
            // download of the same version reuses this name.
            var rawPath = Path.Combine(
                UpdatesDirectory,
                $"QualeNia-{result.LatestVersion}{InstallerExtension}");

            return await _client
                .DownloadReleaseAsync(
                    result.Response.DownloadUrl,
                    rawPath,
                    result.Response.Sha256,
                    onStateChanged,
                    onProgress);
        }

        // The zip name ignores InstallerExtension and always ends in ".zip".
        var zipPath = Path.Combine(
            UpdatesDirectory,
            $"QualeNia-{result.LatestVersion}.zip");

        return await _client
            .DownloadAndExtractZipAsync(
                result.Response.ZipUrl!,
                zipPath,
                result.Response.ZipSha256!,
                ExtractedBundleName,
                onStateChanged,
                onProgress,
                true);
    }
}
