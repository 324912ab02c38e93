namespace QualeNia.Core.Services;

/// <summary>
/// Testable core of the installer-launch deduplication: makes sure an installer artifact is
/// launched at most once. Caller passes its flag, the platform file-exists probe, the atomic-swap
/// classifier and the per-platform launcher; the helper orchestrates them and returns the outcome.
/// All platform I/O is injectable so tests can cover the dedupe, the null/empty branch and the
/// dispatch without launching anything.
/// </summary>
public static class InstallerLaunchAttempt
{
    /// <summary>
    /// Decides what to do for <paramref name="path"/>: skip if the flag is already set; bail out
    /// on null/empty or path-doesn't-exist; otherwise launch the installer and report whether the
    /// launch was an atomic-swap or a legacy launch, depending on what
    /// <paramref name="isAtomicSwap"/> says the path looks like.
    /// </summary>
    /// <param name="alreadyAttempted">Caller's flag. The helper writes nothing to it.</param>
    /// <param name="path">The path to the installer artifact (MSI or DMG).</param>
    /// <param name="pathExists">Platform-supplied "does this path exist?" probe; tests pass a fake.</param>
    /// <param name="isAtomicSwap">Classifier telling whether the path is an atomic-swap target; tests
    /// pass a fake.</param>
    /// <param name="launchInstaller">Platform-supplied launcher returning whether the launch
    /// succeeded; tests pass a fake that records the path arg.</param>
    /// <param name="warn">Hook called for the null/empty and the path-does-not-exist branches.
    /// Optional so the simple tests can omit it.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static InstallerLaunchOutcome Evaluate(
        bool alreadyAttempted,
        string path,
        Func<string, bool> pathExists,
        Func<string, bool> isAtomicSwap,
        Func<string, bool> launchInstaller,
        Action<string>? warn = null)
    {
        // The flag check comes first, so a repeated call returns without probing the path, warning
        // or launching.
        if (alreadyAttempted)
            return InstallerLaunchOutcome.AlreadyAttempted;
        // Whitespace-only paths count as empty here, so the existence probe is never asked about
        // them.
        if (string.IsNullOrWhiteSpace(path))
        {
            warn?.Invoke("MSI/DMG path is null or empty.");
            return InstallerLaunchOutcome.NullOrEmptyPath;
        }
        // Existence is probed before launching so a missing artifact is reported as its own
        // outcome rather than as a launcher failure.
        if (!pathExists(path))
        {
            warn?.Invoke("MSI/DMG path does not exist: " + path);
            return InstallerLaunchOutcome.PathDoesNotExist;
        }
        // Exactly one launcher call happens on either branch; the classifier only picks which
        // success value is reported, and a failed launch maps to LauncherFailed either way.
        return isAtomicSwap(path)
            ? launchInstaller(path)
                ? InstallerLaunchOutcome.LaunchedAtomicSwap
                : InstallerLaunchOutcome.LauncherFailed
            : launchInstaller(path)
                ? InstallerLaunchOutcome.LaunchedLegacy
                : InstallerLaunchOutcome.LauncherFailed;
    }
}
