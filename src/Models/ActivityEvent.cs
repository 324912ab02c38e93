/*
 * Immutable record of one captured window activity sample; it counts as browser activity whenever
 * a URL was recorded for it.
 */
using System;

namespace QualeNia.Core.Models;

public sealed record ActivityEvent
{
    public long Id { get; init; }
    public DateTime Timestamp { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    public string WindowTitle { get; init; }
    public string? Url { get; init; }
    public string? Tabs { get; init; }
    public bool IsMinimized { get; init; }

    public bool IsBrowser => Url is not null;
}
