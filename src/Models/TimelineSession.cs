namespace QualeNia.Core.Models;

/// <summary>
/// One grouped session of the timeline. Start and end are UTC.
/// </summary>
public sealed record TimelineSession
{
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    public string? WindowTitle { get; init; }
    public string? Url { get; init; }
    public string? Domain { get; init; }
    public string? Tabs { get; init; }
    public AppCategory? Category { get; init; }
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Shown instead of the end time while the session is still in progress.
    /// </summary>
    public string? EndLabel { get; init; }

    public TimeSpan Duration => EndTime - StartTime;
    public double DurationSeconds => Duration.TotalSeconds;
    public string AppName => ProcessName;
    public AppCategory EffectiveCategory => Category ?? AppCategory.Uncategorized;
}
