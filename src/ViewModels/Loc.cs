namespace QualeNia.Core.ViewModels;

/// <summary>
/// English text for the keys the update flow looks up; any other key is returned as it is.
/// </summary>
public static class Loc
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["Updater_CheckFailed"] = "Could not check for updates.",
        ["Updater_NotifyFailed"] = "The update check failed.",
        ["Updater_DownloadFailed"] = "The update could not be downloaded.",
        ["Update_UnknownVersion"] = "a new version",
    };

    public static string t(string key) => English.TryGetValue(key, out var text) ? text : key;
}

public static class UiText
{
    public const string RefreshingDataShort = "Refreshing…";
}
