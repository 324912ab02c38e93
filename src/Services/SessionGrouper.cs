using QualeNia.Core.Models;

namespace QualeNia.Core.Services;

/// <summary>
/// Groups raw activity events into timeline sessions by detecting transitions.
/// A new session starts when any of these occurs:
/// - Process changes
/// - Domain changes (for browsers)
/// - Gap exceeds threshold (user maybe left)
/// </summary>
public static class SessionGrouper
{
    /// <summary>Default gap threshold in seconds.</summary>
    public const int DefaultGapThresholdSeconds = 90;

    /// <summary>Default minimum session length in seconds. Avoids showing
    /// 1–5 s "browser flicker" boxes between the user's actual activities.</summary>
    public const int DefaultMinSessionSeconds = 10;

    /// <summary>
    /// Groups a sequence of activity events into sessions.
    /// </summary>
    /// <param name="events">Ordered list of activity events (oldest first).</param>
    /// <param name="pollIntervalMs">Expected poll interval in milliseconds.</param>
    /// <param name="gapThresholdSeconds">Gap threshold in seconds; defaults to <see cref="DefaultGapThresholdSeconds"/>.</param>
    /// <returns>List of grouped sessions with duration and category.</returns>
    public static List<TimelineSession> GroupRange(
        IEnumerable<ActivityEvent> events,
        int pollIntervalMs,
        int gapThresholdSeconds = DefaultGapThresholdSeconds,
        int minSessionSeconds = DefaultMinSessionSeconds)
    {
        var sessions = new List<TimelineSession>();
        // Events are sorted here, so callers may pass them in any order; an empty input returns an
        // empty list.
        var sorted = events.OrderBy(e => e.Timestamp).ToList();
        if (sorted.Count == 0) return sessions;

        var start = sorted[0];
        var prev = sorted[0];
        var tabs = new List<string>();
        var tabSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddTabs(start.Tabs, tabs, tabSeen);

        int i = 1;
        while (i < sorted.Count)
        {
            var current = sorted[i];
            var gapSec = (current.Timestamp - prev.Timestamp).TotalSeconds;

            // New session if process changed, domain changed, or gap too large
            bool processChanged = !string.Equals(start.ProcessName, current.ProcessName, StringComparison.OrdinalIgnoreCase);
            // Comparison is against the session's first event, not the previous one, so a session
            // keeps the domain it started with.
            bool domainChanged = !DomainMatch(start.Url, current.Url);
            // A negative gap can only come from equal-timestamp ordering quirks or clock jumps,
            // and it is treated like a long gap so a session never runs backwards.
            bool gapTooLarge = gapSec < 0 || gapSec > gapThresholdSeconds;

            if (processChanged || domainChanged || gapTooLarge)
            {
                // Close the current session.
                var closed = BuildSession(start, prev, tabs, pollIntervalMs, minSessionSeconds);
                if (closed != null) sessions.Add(closed);

                // Start new session
                start = current;
                prev = current;
                tabs = new List<string>();
                tabSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddTabs(current.Tabs, tabs, tabSeen);
            }
            else
            {
                // Same session, update tabs
                AddTabs(current.Tabs, tabs, tabSeen);
            }

            // Redundant after a split, but it keeps prev as the tail for the gap check on the next
            // event.
            prev = current;
            i++;
        }

        // Close final session
        var final = BuildSession(start, prev, tabs, pollIntervalMs, minSessionSeconds);
        if (final != null) sessions.Add(final);

        return sessions;
    }

    /// <summary>
    /// Builds a session from the given head and tail events, adding one poll
    /// interval so the session spans its full visible duration. Returns null
    /// when the session is shorter than <paramref name="minSessionSeconds"/>
    /// — boundary noise otherwise produces dozens of 1–5 s "flicker" boxes.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static TimelineSession? BuildSession(
        ActivityEvent head,
        ActivityEvent tail,
        IEnumerable<string> tabs,
        int pollIntervalMs,
        int minSessionSeconds)
    {
        // The tail sample stands for the whole poll interval after it. With a 2000 ms poll, events
        // at 10:00:00 and 10:00:07 give a 9 s session, which a 10 s minimum drops.
        var endWithMargin = tail.Timestamp.AddSeconds(pollIntervalMs / 1000.0);
        var duration = endWithMargin - head.Timestamp;
        // A dropped session does not merge into its neighbours; its time is simply missing from
        // the timeline.
        if (duration.TotalSeconds < minSessionSeconds) return null;

        var domain = ExtractDomain(head.Url);
        return new TimelineSession
        {
            StartTime = head.Timestamp,
            EndTime = endWithMargin,
            ProcessName = head.ProcessName,
            WindowTitle = head.WindowTitle,
            Url = head.Url,
            Domain = domain,
            Tabs = string.Join("|", tabs.Where(t => !string.IsNullOrWhiteSpace(t))),
            Category = CategoryRules.Classify(head.ProcessName, domain)
        };
    }

    private static bool DomainMatch(string? left, string? right)
    {
        // Both null/empty = same
        if (left == null && right == null) return true;
        if (left == null || right == null) return false;
        var domainLeft = ExtractDomain(left);
        var domainRight = ExtractDomain(right);
        return string.Equals(domainLeft, domainRight, StringComparison.OrdinalIgnoreCase);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string? ExtractDomain(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Bare hosts such as "example.com/page" only parse as absolute URIs once a scheme is
        // added.
        if (!url.Contains("://")) url = "https://" + url;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var host = uri.Host;
            if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                return host[4..];
            return host;
        }
        return null;
    }

    private static void AddTabs(string? tabsRaw, ICollection<string> tabs, ISet<string> tabSeen)
    {
        if (tabsRaw == null) return;
        // Tabs are pipe-separated, so a tab title that itself holds '|' is split into parts.
        var parsed = tabsRaw.Split('|', StringSplitOptions.None);
        for (int i = 0; i < parsed.Length; i++)
        {
            var tab = parsed[i].Trim();
            if (tab.Length == 0) continue;
            // The first spelling seen is kept; later case variants are dropped by the
            // case-insensitive set.
            if (tabSeen.Add(tab)) tabs.Add(tab);
        }
    }
}
