namespace QualeNia.Core.Services;

/// <summary>
/// Tiny helpers for the host's command-line args.
/// </summary>
public static class StartupArgs
{
    /// <summary>
    /// Autorun task passes this; the app starts in the tray without showing the window.
    /// </summary>
    public const string StartHiddenFlag = "--start-hidden";

    /// <summary>
    /// True iff the args list contains <see cref="StartHiddenFlag"/> (case-insensitive match).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool IsStartHidden(string[]? args)
    {
        if (args == null) return false;
        for (int i = 0; i < args.Length; i++)
        {
            // A flag given in any letter case, such as "--Start-Hidden", also starts hidden, but
            // "--start-hidden=true" does not match.
            if (string.Equals(args[i], StartHiddenFlag, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
