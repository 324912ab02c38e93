using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using QualeNia.Core.Localization;
using QualeNia.Core.Models;

namespace QualeNia.Core.Services;

/// <summary>
/// SQLite store for captured activity events and the app's settings. Every operation opens its own
/// connection, so the service can be used from the capture loop and the UI at the same time.
/// </summary>
public sealed class CoreStorageService
{
    /// <summary>Free users keep a week of history.</summary>
    private const int FreeRetentionDays = 7;

    /// <summary>Paid users keep a year of history.</summary>
    private const int PaidRetentionDays = 365;

    public const string DefaultUpdateChannel = UpdateChannels.Stable;

    private const string DomainRulesKey = "domain_category_rules";
    private const string ProcessRulesKey = "process_category_rules";
    private const string AutoUpdateKey = "auto_update_enabled";
    private const string UpdateChannelKey = "update_channel";
    private const string PendingInstallerPathKey = "pending_update_installer_path";
    private const string PendingInstallerSha256Key = "pending_update_installer_sha256";
    private const string LastUpdateCheckKey = "last_update_check_utc";

    // Categories are stored by name, so the JSON stays readable and survives enum reordering.
    private static readonly JsonSerializerOptions RulesJson = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _connectionString;
    private readonly object _pendingLock = new();
    private readonly HashSet<Task> _pendingWrites = new();

    /// <summary>
    /// Per-user folder holding the database, logs and downloaded updates. Read on each call, so a
    /// changed environment (e.g. XDG_DATA_HOME in tests) takes effect without a restart.
    /// </summary>
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeNia");

    public CoreStorageService()
    {
        string directory = AppDataDirectory;
        Directory.CreateDirectory(directory);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(directory, "qualenia.db"),
        }.ToString();

        // Timestamps are UTC ticks, so range queries compare plain integers.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS events (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp INTEGER NOT NULL,
                process_name TEXT NOT NULL,
                window_title TEXT,
                url TEXT,
                tabs TEXT,
                is_minimized INTEGER NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_events_timestamp ON events (timestamp);
            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one event. The write is tracked until it finishes, so <see cref="FlushPendingAsync"/>
    /// can wait for it.
    /// </summary>
    public Task SaveEventAsync(ActivityEvent ev)
    {
        Task write = InsertEventAsync(ev);
        lock (_pendingLock)
            _pendingWrites.Add(write);
        // The finished write leaves the set whether it succeeded or failed; its caller sees the
        // outcome through the returned task.
        _ = write.ContinueWith(t =>
        {
            lock (_pendingLock)
                _pendingWrites.Remove(t);
        }, TaskScheduler.Default);
        return write;
    }

    /// <summary>
    /// Waits for every event write still running. A failed write rethrows here.
    /// </summary>
    public Task FlushPendingAsync()
    {
        Task[] pending;
        lock (_pendingLock)
            pending = _pendingWrites.ToArray();
        return Task.WhenAll(pending);
    }

    private async Task InsertEventAsync(ActivityEvent ev)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO events (timestamp, process_name, window_title, url, tabs, is_minimized)
            VALUES ($timestamp, $process_name, $window_title, $url, $tabs, $is_minimized);
            """;
        command.Parameters.AddWithValue("$timestamp", ev.Timestamp.Ticks);
        command.Parameters.AddWithValue("$process_name", ev.ProcessName);
        command.Parameters.AddWithValue("$window_title", (object?)ev.WindowTitle ?? DBNull.Value);
        command.Parameters.AddWithValue("$url", (object?)ev.Url ?? DBNull.Value);
        command.Parameters.AddWithValue("$tabs", (object?)ev.Tabs ?? DBNull.Value);
        command.Parameters.AddWithValue("$is_minimized", ev.IsMinimized ? 1 : 0);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The events of one local calendar day, oldest first, with UTC timestamps.
    /// </summary>
    public Task<IReadOnlyList<ActivityEvent>> GetEventsForDayAsync(DateTime localDay) =>
        // The read runs off the calling thread; the provider's own async calls complete
        // synchronously.
        Task.Run<IReadOnlyList<ActivityEvent>>(() => ReadEventsForDay(localDay));

    /// <summary>
    /// The sessions of one local day with their titles filled in. A session of today whose end has
    /// not passed yet shows <paramref name="liveLabel"/> instead of an end time. With a limit only
    /// the newest sessions are kept, still oldest first.
    /// </summary>
    public IReadOnlyList<TimelineSession> GetSessionsForDate(DateTime localDay, string liveLabel, TitleKey titleKey, int? limit)
    {
        List<TimelineSession> sessions = GroupSessions(localDay);
        if (limit is int max && sessions.Count > max)
            sessions = sessions.Skip(sessions.Count - max).ToList();

        bool isToday = localDay.Date == DateTime.Today;
        DateTime nowUtc = DateTime.UtcNow;
        return sessions
            .Select(s => s with
            {
                Title = string.Format(titleKey.Format, s.AppName, s.Domain ?? s.WindowTitle),
                EndLabel = isToday && s.EndTime >= nowUtc ? liveLabel : null,
            })
            .ToList();
    }

    /// <summary>
    /// How many sessions the local day has in all, ignoring any display limit.
    /// </summary>
    public int GetSessionCountForDate(DateTime localDay) => GroupSessions(localDay).Count;

    /// <summary>
    /// Deletes events older than the tier's retention period.
    /// </summary>
    public async Task PruneOldEventsAsync(bool isPaid)
    {
        int days = isPaid ? PaidRetentionDays : FreeRetentionDays;
        long cutoff = DateTime.UtcNow.AddDays(-days).Ticks;
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM events WHERE timestamp < $cutoff;";
        command.Parameters.AddWithValue("$cutoff", cutoff);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The stored domain rules, or the built-in defaults until rules have been saved.
    /// </summary>
    public Dictionary<string, AppCategory> GetDomainCategoryRules() =>
        ReadRules(DomainRulesKey) ?? CategoryRules.GetDefaultDomainRules();

    public void SetDomainCategoryRules(Dictionary<string, AppCategory> rules) =>
        SetSetting(DomainRulesKey, JsonSerializer.Serialize(rules, RulesJson));

    /// <summary>
    /// The stored process rules, or the platform's built-in defaults until rules have been saved.
    /// </summary>
    public Dictionary<string, AppCategory> GetProcessCategoryRules() =>
        ReadRules(ProcessRulesKey) ?? CategoryRules.GetDefaultProcessRules();

    public void SetProcessCategoryRules(Dictionary<string, AppCategory> rules) =>
        SetSetting(ProcessRulesKey, JsonSerializer.Serialize(rules, RulesJson));

    /// <summary>
    /// Automatic updates are on until turned off.
    /// </summary>
    public bool GetAutoUpdateEnabled() => GetSetting(AutoUpdateKey) != "0";

    public void SetAutoUpdateEnabled(bool enabled) => SetSetting(AutoUpdateKey, enabled ? "1" : "0");

    public string GetUpdateChannel() => GetSetting(UpdateChannelKey) ?? DefaultUpdateChannel;

    public void SetUpdateChannel(string channel) => SetSetting(UpdateChannelKey, channel);

    public string? GetPendingUpdateInstallerPath() => GetSetting(PendingInstallerPathKey);

    /// <summary>
    /// Null clears the stored path.
    /// </summary>
    public void SetPendingUpdateInstallerPath(string? path) => SetSetting(PendingInstallerPathKey, path);

    public string? GetPendingUpdateInstallerSha256() => GetSetting(PendingInstallerSha256Key);

    /// <summary>
    /// Null clears the stored hash.
    /// </summary>
    public void SetPendingUpdateInstallerSha256(string? sha256) => SetSetting(PendingInstallerSha256Key, sha256);

    /// <summary>
    /// When updates were last checked, as UTC; null before the first check.
    /// </summary>
    public DateTime? GetLastUpdateCheckUtc() =>
        GetSetting(LastUpdateCheckKey) is { } ticks
            ? new DateTime(long.Parse(ticks, CultureInfo.InvariantCulture), DateTimeKind.Utc)
            : null;

    public void SetLastUpdateCheckUtc(DateTime utc) =>
        SetSetting(LastUpdateCheckKey, utc.Ticks.ToString(CultureInfo.InvariantCulture));

    private List<TimelineSession> GroupSessions(DateTime localDay) =>
        SessionGrouper.GroupRange(ReadEventsForDay(localDay), CoreCaptureService.PollIntervalMs);

    private List<ActivityEvent> ReadEventsForDay(DateTime localDay)
    {
        // The day runs from local midnight to the next local midnight; both ends are converted to
        // UTC, so a day with a DST change is 23 or 25 hours long.
        DateTime localStart = DateTime.SpecifyKind(localDay.Date, DateTimeKind.Local);
        long fromTicks = localStart.ToUniversalTime().Ticks;
        long untilTicks = localStart.AddDays(1).ToUniversalTime().Ticks;

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, timestamp, process_name, window_title, url, tabs, is_minimized
            FROM events
            WHERE timestamp >= $from AND timestamp < $until
            ORDER BY timestamp, id;
            """;
        command.Parameters.AddWithValue("$from", fromTicks);
        command.Parameters.AddWithValue("$until", untilTicks);

        var events = new List<ActivityEvent>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            events.Add(new ActivityEvent
            {
                Id = reader.GetInt64(0),
                Timestamp = new DateTime(reader.GetInt64(1), DateTimeKind.Utc),
                ProcessName = reader.GetString(2),
                WindowTitle = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Url = reader.IsDBNull(4) ? null : reader.GetString(4),
                Tabs = reader.IsDBNull(5) ? null : reader.GetString(5),
                IsMinimized = reader.GetInt64(6) != 0,
            });
        }
        return events;
    }

    private Dictionary<string, AppCategory>? ReadRules(string key)
    {
        string? json = GetSetting(key);
        if (json is null) return null;
        var rules = JsonSerializer.Deserialize<Dictionary<string, AppCategory>>(json, RulesJson)!;
        return new Dictionary<string, AppCategory>(rules, StringComparer.OrdinalIgnoreCase);
    }

    private string? GetSetting(string key)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Writes or replaces one setting; null removes it.
    /// </summary>
    private void SetSetting(string key, string? value)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        if (value is null)
        {
            command.CommandText = "DELETE FROM settings WHERE key = $key;";
        }
        else
        {
            command.CommandText = """
                INSERT INTO settings (key, value) VALUES ($key, $value)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value;
                """;
            command.Parameters.AddWithValue("$value", value);
        }
        command.Parameters.AddWithValue("$key", key);
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }
}
