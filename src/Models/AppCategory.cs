namespace QualeNia.Core.Models;

/// <summary>
/// The category a session is filed under; Uncategorized comes first, so it is the default value.
/// </summary>
public enum AppCategory
{
    Uncategorized,
    Development,
    Communication,
    Planning,
    Media,
    Utilities,
    Research,
}
