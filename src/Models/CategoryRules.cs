/*
 * Assigns an activity category by looking up the domain first and then the process name, each in
 * its own case-insensitive dictionary. The live dictionaries start as copies of the platform
 * defaults. Writers replace each one wholesale with a fresh copy, so readers get either the old
 * map or the new one and never a partly built one. GetDefault methods return editable copies that
 * callers can pass back through the Set methods.
 */
using System;
using System.Collections.Generic;

namespace QualeNia.Core.Models;

/// <summary>
/// Maps (process, domain) → category using configurable case-insensitive lookup rules.
/// Ships with per-platform defaults that can be replaced in memory.
/// </summary>
public static class CategoryRules
{
    /// <summary>
    /// Keys match the process name exactly as passed to Classify, ignoring case only; no extension
    /// or path trimming happens here.
    /// </summary>
    private static readonly Dictionary<string, AppCategory> DefaultWindowsProcessMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Code"] = AppCategory.Development,
        ["devenv"] = AppCategory.Development,
        ["sublime_text"] = AppCategory.Development,
        ["WindowsTerminal"] = AppCategory.Development,
        ["cmd"] = AppCategory.Development,
        ["powershell"] = AppCategory.Development,
        ["pwsh"] = AppCategory.Development,
        ["ccom"] = AppCategory.Communication,
        ["Teams"] = AppCategory.Communication,
        ["Telegram"] = AppCategory.Communication,
        ["Discord"] = AppCategory.Communication,
        ["Slack"] = AppCategory.Communication,
        ["Viber"] = AppCategory.Communication,
        ["Notion"] = AppCategory.Planning,
        ["Obsidian"] = AppCategory.Planning,
        ["OmniOutliner"] = AppCategory.Planning,
        ["OmniPlan"] = AppCategory.Planning,
        ["WeeklyPlanner"] = AppCategory.Planning,
        ["vlc"] = AppCategory.Media,
        ["PotPlayerMini64"] = AppCategory.Media,
        ["ShareX"] = AppCategory.Utilities,
        ["Microsoft.ShareX"] = AppCategory.Utilities,
        ["Everything"] = AppCategory.Utilities,
        ["NordVPN"] = AppCategory.Utilities,
    };

    /// <summary>
    /// macOS names keep their spaces and dots, because they must equal the passed process name
    /// apart from case.
    /// </summary>
    private static readonly Dictionary<string, AppCategory> DefaultMacProcessMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Visual Studio Code"] = AppCategory.Development,
        ["Xcode"] = AppCategory.Development,
        ["Terminal"] = AppCategory.Development,
        ["iTerm2"] = AppCategory.Development,
        ["comender"] = AppCategory.Communication,
        ["Telegram"] = AppCategory.Communication,
        ["Discord"] = AppCategory.Communication,
        ["Slack"] = AppCategory.Communication,
        ["Teams"] = AppCategory.Communication,
        ["zoom.us"] = AppCategory.Communication,
        ["Microsoft Outlook"] = AppCategory.Communication,
        ["Viber"] = AppCategory.Communication,
        ["Notion"] = AppCategory.Planning,
        ["Obsidian"] = AppCategory.Planning,
        ["OmniPlan"] = AppCategory.Planning,
        ["Linear"] = AppCategory.Planning,
        ["Stickies"] = AppCategory.Planning,
        ["Spotify"] = AppCategory.Media,
        ["VLC"] = AppCategory.Media,
        ["Raycast"] = AppCategory.Utilities,
        ["Alfred"] = AppCategory.Utilities,
        ["1Password"] = AppCategory.Utilities,
        ["NordVPN"] = AppCategory.Utilities,
    };

    private static readonly object ProcessMapLock = new();
    /// <summary>
    /// The lock only serializes writers. Classify reads this volatile reference without locking and
    /// sees whichever complete dictionary was last assigned.
    /// </summary>
    private static volatile Dictionary<string, AppCategory> _processMap =
        new(DefaultProcessMapForPlatform(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every platform other than macOS, Linux included, gets the Windows table.
    /// </summary>
    private static Dictionary<string, AppCategory> DefaultProcessMapForPlatform() =>
        OperatingSystem.IsMacOS() ? DefaultMacProcessMap : DefaultWindowsProcessMap;

    private static readonly Dictionary<string, AppCategory> DefaultDomainMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["github.com"] = AppCategory.Development,
        ["stackoverflow.com"] = AppCategory.Development,
        ["gitlab.com"] = AppCategory.Development,
        ["dev.azure.com"] = AppCategory.Development,
        ["developer.mozilla.org"] = AppCategory.Development,
        ["notion.so"] = AppCategory.Planning,
        ["trello.com"] = AppCategory.Planning,
        ["linear.app"] = AppCategory.Planning,
        ["asana.com"] = AppCategory.Planning,
        ["miro.com"] = AppCategory.Planning,
        ["meet.jit.si"] = AppCategory.Communication,
        ["teams.microsoft.com"] = AppCategory.Communication,
        ["discord.com"] = AppCategory.Communication,
        ["spotify.com"] = AppCategory.Media,
        ["youtube.com"] = AppCategory.Media,
        ["wikipedia.org"] = AppCategory.Research,
        ["arxiv.org"] = AppCategory.Research,
    };

    private static readonly object DomainMapLock = new();
    private static volatile Dictionary<string, AppCategory> _domainMap =
        new(DefaultDomainMap, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Classify a (process, URL/domain) pair. Domain takes precedence over process name —
    /// e.g. github.com → Development even if the process is a browser.
    /// </summary>
    public static AppCategory Classify(string processName, string? domain)
    {
        // For example, ("chrome", "github.com") gives Development by domain, and ("Code",
        // "youtube.com") gives Media because the domain wins. A null domain skips straight to the
        // process lookup.
        if (domain is not null && _domainMap.TryGetValue(domain, out var byDomain))
            return byDomain;
        // processName must not be null, since Dictionary lookups throw on a null key.
        if (_processMap.TryGetValue(processName, out var byProcess))
            return byProcess;
        return AppCategory.Uncategorized;
    }

    /// <summary>
    /// Each call builds a new copy, so editing it changes neither the defaults nor the live rules.
    /// </summary>
    public static Dictionary<string, AppCategory> GetDefaultProcessRules() =>
        new(DefaultProcessMapForPlatform(), StringComparer.OrdinalIgnoreCase);

    public static Dictionary<string, AppCategory> GetDefaultDomainRules() =>
        new(DefaultDomainMap, StringComparer.OrdinalIgnoreCase);

    public static void SetProcessRules(Dictionary<string, AppCategory> rules)
    {
        // Copying detaches the live map from the caller's dictionary and forces ignore-case
        // matching. If the input has keys differing only in case, the copy throws, and the
        // previous map stays in place.
        lock (ProcessMapLock)
            _processMap = new(rules, StringComparer.OrdinalIgnoreCase);
    }

    public static void SetDomainRules(Dictionary<string, AppCategory> rules)
    {
        // Same copy-and-swap as the process rules: later edits to the argument have no effect, and
        // a failed copy leaves the old domain map active.
        lock (DomainMapLock)
            _domainMap = new(rules, StringComparer.OrdinalIgnoreCase);
    }
}
