namespace QualeNia.Core.Services;

/// <summary>
/// Pure, side-effect-free path arithmetic for deriving the install target a self-install artifact
/// (Windows MSI, macOS DMG/PKG) should be pointed at from an arbitrary
/// <c>AppContext.BaseDirectory</c>.
/// </summary>
public static class InstallTargetResolver
{
    /// <summary>
    /// Both separators are accepted so either path style is handled regardless of host platform.
    /// </summary>
    private static readonly char[] s_separators = ['/', '\\'];

    /// <summary>
    /// Derive the macOS bundle path from a raw <c>AppContext.BaseDirectory</c>. When the base
    /// directory sits two levels inside an <c>*.app</c> bundle (e.g. <c>Contents/MacOS</c>), the
    /// path of that bundle is returned.
    /// Empty inputs and paths without such an <c>.app</c> ancestor fall back to the caller-supplied
    /// <paramref name="fallbackPath"/>.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static string ResolveMacBundlePath(string? appContextBaseDirectory, string? fallbackPath)
    {
        if (string.IsNullOrEmpty(appContextBaseDirectory)) return fallbackPath!;
        // Trailing separators are stripped first so "/X.app/Contents/MacOS/" splits the same as
        // without the slash.
        var value = TrimTrailingSeparators(appContextBaseDirectory);
        var lastSep = value.LastIndexOfAny(s_separators);
        // A separator at index 0 or none means there are not two segments below a root, so there
        // is no bundle ancestor.
        if (lastSep <= 0) return fallbackPath!;
        var previousSep = value.LastIndexOfAny(s_separators, lastSep - 1);
        if (previousSep <= 0) return fallbackPath!;
        // For "/Apps/X.app/Contents/MacOS": lastSep is before "MacOS", previousSep before
        // "Contents", and this start points at "X.app".
        var previousStart = value.LastIndexOfAny(s_separators, previousSep - 1) + 1;
        var previousLength = previousSep - previousStart;
        // Fewer than 4 characters cannot end with ".app"; a name of exactly ".app" is still
        // accepted.
        if (previousLength < 4) return fallbackPath!;
        // The suffix match is ordinal, so ".APP" does not qualify.
        if (value.Substring(previousStart, previousLength).EndsWith(".app", StringComparison.Ordinal))
        {
            // Returns everything before the separator preceding "Contents", e.g. "/Apps/X.app".
            return value.Substring(0, previousSep);
        }
        return fallbackPath!;
    }

    /// <summary>
    /// Windows MSI install path: the base directory the launcher executable lives in, sans any
    /// trailing separator.
    /// </summary>
    public static string ResolveWindowsInstallPath(string? appContextBaseDirectory)
        => TrimTrailingSeparators(appContextBaseDirectory);

    private static string TrimTrailingSeparators(string? path)
    {
        // Null and empty are passed through unchanged instead of being turned into another value.
        if (string.IsNullOrEmpty(path)) return path!;
        return path.TrimEnd(s_separators);
    }
}
