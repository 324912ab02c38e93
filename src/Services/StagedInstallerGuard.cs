using System.IO;
using System.Text.RegularExpressions;

namespace QualeNia.Core.Services;

/// <summary>
/// Pure helpers for the startup-time check that decides whether a previously-staged
/// installer should be discarded or kept.
/// </summary>
internal static class StagedInstallerGuard
{
    internal enum StaleBundleDecision
    {
        Keep,
        ClearStorageOnly,
        ClearStorageAndDeleteBundle,
    }

    /// <summary>
    /// Decides what to do with a persisted <c>PendingInstallerPath</c> at app startup.
    /// If the path is gone, only the pending storage is cleared. If its embedded version
    /// is not newer than the running exe, the storage is cleared and the bundle deleted.
    /// </summary>
    internal static StaleBundleDecision EvaluatePendingInstaller(string? pendingInstallerPath,
        string? currentVersionText, System.Func<string, bool> pathExists)
    {
        // Nothing is pending, so there is no storage to clear.
        if (string.IsNullOrWhiteSpace(pendingInstallerPath)) return StaleBundleDecision.Keep;

        if (!pathExists(pendingInstallerPath))
            return StaleBundleDecision.ClearStorageOnly;

        // Compare the staged installer's embedded version to the running binary.
        var stagedVersion = TryParseStagedVersionFromPath(pendingInstallerPath);
        // An unparseable staged or running version keeps the bundle, so only a proven
        // older-or-equal version causes deletion.
        if (stagedVersion != null && System.Version.TryParse(currentVersionText, out var current)
            && stagedVersion <= current)
        {
            return StaleBundleDecision.ClearStorageAndDeleteBundle;
        }

        return StaleBundleDecision.Keep;
    }

    /// <summary>
    /// Velopack installer paths look like
    ///   %LocalAppData%\QualeNia\temp\Setup-1.60.36-Windows-x64.w4rkycp_gbh34bb2p8c2yl\Setup-1.60.36-Windows-x64.exe
    /// Parse the version embedded in the directory or filename; returns null if neither matches.
    /// </summary>
    internal static System.Version? TryParseStagedVersionFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The first path part that matches wins, so the directory name is preferred over the file
        // name when both hold a version.
        foreach (var part in path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                     System.StringSplitOptions.RemoveEmptyEntries))
        {
            var match = StagedVersionRegex.Match(part);
            if (!match.Success) continue;
            var candidate = match.Groups[1].Value;
            if (System.Version.TryParse(candidate, out var parsed)) return parsed;
        }
        return null;
    }

    private static readonly Regex StagedVersionRegex =
        new(@"Setup[-.]v?(\d+\.\d+\.\d+(?:\.\d+)?)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Walks up to five ancestor directories of <paramref name="pendingInstallerPath"/> looking
    /// for one whose name starts with <c>Setup-</c> and contains <c>.velopack-staged</c>, and
    /// deletes it recursively. If none is found, the installer file itself is deleted.
    /// Best-effort — a busy file just leaves the bundle on disk.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void TryDeleteStagedBundle(string pendingInstallerPath, System.Action<string> warn)
    {
        try
        {
            // If no staged ancestor is found, the installer file path itself is deleted.
            var current = pendingInstallerPath;
            var dir = Directory.GetParent(pendingInstallerPath);
            // The depth limit keeps the walk from reaching unrelated directories near the drive
            // root.
            for (int depth = 0; dir != null && depth < 5; depth++)
            {
                var name = dir.Name;
                if (name.StartsWith("Setup-", System.StringComparison.Ordinal)
                    && name.Contains(".velopack-staged", System.StringComparison.Ordinal))
                {
                    current = dir.FullName;
                    break;
                }
                dir = dir.Parent;
            }

            if (Directory.Exists(current))
                Directory.Delete(current, recursive: true);
            else if (File.Exists(current))
                File.Delete(current);
        }
        catch (System.Exception ex)
        {
            warn("Helper: delete staled bundle (swallowed): " + pendingInstallerPath + " (" + ex.Message);
        }
    }

    /// <summary>
    /// Sweep leftover helper artifacts in our temp dir:
    /// - `.velopack-staged.exe` — helper copies the EXE here next launch after Update.exe releases
    ///   the install lock; if the rename to `POS.Tracker.exe` ever stops being atomic, this lingers.
    /// - `POS.Tracker-update-&lt;guid&gt;+&lt;rand&gt;.log` — logs from previous helper instances.
    /// - `Setup-&lt;version&gt;-Windows-x64.&lt;rand&gt;` bundle directories.
    /// Only artifacts older than <paramref name="maxAge"/> are removed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SweepStaleHelperArtifacts(string tempDir, System.TimeSpan maxAge, System.Action<string> warn)
    {
        if (string.IsNullOrWhiteSpace(tempDir) || !Directory.Exists(tempDir)) return;
        // Cutoff is UTC and is compared against UTC write times, so the local time zone does not
        // affect the age test.
        var cutoff = System.DateTime.UtcNow - maxAge;

        var fileGlobs = new[]
        {
            ".velopack-staged*.exe",
            "POS.Tracker-update-*.log",
            "POS.Tracker-update-*-failed-*.log",
        };
        foreach (var glob in fileGlobs)
        {
            string[] matches;
            // An unreadable directory or pattern skips that glob and moves on to the others.
            try { matches = Directory.GetFiles(tempDir, glob); } catch { continue; }
            foreach (var f in matches)
            {
                try
                {
                    // A log matching both log globs may already be deleted on the second pass; the
                    // exception from that is reported through warn.
                    if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f);
                }
                catch (System.Exception ex)
                {
                    warn("Sweep stale artifact (swallowed): " + f + " (" + ex.Message);
                }
            }
        }

        string[] dirMatches;
        // Directories are judged by their own write time, which a change to a nested file does not
        // necessarily update.
        try { dirMatches = Directory.GetDirectories(tempDir, "Setup-*"); } catch { return; }
        foreach (var d in dirMatches)
        {
            try
            {
                if (Directory.GetLastWriteTimeUtc(d) < cutoff) Directory.Delete(d, recursive: true);
            }
            catch (System.Exception ex)
            {
                warn("Sweep stale bundle (swallowed): " + d + " (" + ex.Message);
            }
        }
    }
}
