namespace QualeNia.Core.ViewModels;

public static class ViewModelFormatters
{
    /// <summary>
    /// Whole minutes under an hour ("0m", "45m"), else hours and two-digit minutes ("2h 05m").
    /// </summary>
    public static string FormatSpan(TimeSpan span) =>
        span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes:00}m"
            : $"{(int)span.TotalMinutes}m";

    /// <summary>
    /// One CSV field: null is empty; a comma, quote or line break makes it quoted, quotes doubled.
    /// </summary>
    public static string Csv(string? value)
    {
        if (value is null) return string.Empty;
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
