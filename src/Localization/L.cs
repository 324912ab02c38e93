namespace QualeNia.Core.Localization;

/// <summary>
/// English user-facing strings.
/// </summary>
public static class L
{
    public const string TierFreeNotActivated = "Core (free) — no license activated";
    public const string LicenseStatusValidatedFormat = "Pro — license validated {0:g}";
    public const string LicenseStatusActive = "Pro — license active";
    public const string TimelineOngoing = "now";
    public const string TimelineUnknownApp = "Unknown app";
    public const string LicenseNotValidated = "The license could not be validated. QualeNia runs as Core.";

    /// <summary>
    /// A session's title: the app name, then its domain or else its window title.
    /// </summary>
    public static readonly TitleKey TimelineSessionKey = new("{0} — {1}");
}

/// <summary>
/// The format of a session's title: {0} is the app name, {1} the domain or else the window title.
/// </summary>
public readonly record struct TitleKey(string Format);
