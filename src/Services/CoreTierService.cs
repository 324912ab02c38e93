using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualeNia.Core.Services;

// Layer on top of the license store: Core / Pro — a paid bit with a 24h revalidation window and a 7-day offline
// grace period. Consumers read `IsPaid` and otherwise stay in "Core" mode. When the license service can't be
// reached, a previously validated machine keeps its paid status until the offline grace window runs out.
public sealed class CoreTierService
{
    public static readonly TimeSpan RevalidateAfter = TimeSpan.FromHours(24);
    public static readonly TimeSpan OfflineGraceWindow = TimeSpan.FromDays(7);
    public const int FreeTierSessionLimit = 10;

    readonly ILicenseStore _store;
    readonly ILemonSqueezyLicenseClient _client;
    readonly TimeProvider _clock;
    readonly string _instanceName;

    readonly SemaphoreSlim _stateLock = new(1, 1);
    StoredLicense? _cached;

    // Cached paid bit. Starts false; flipped on `Reload`/`ActivateAsync`/`EnsureValidatedAsync`/`DeactivateAsync`.
    volatile bool _isPaid;

    public bool IsPaid
    {
        get
        {
            // Cheap path first: if the cache says we're not paid, no clock read needed.
            if (!_isPaid)
                return false;
            var cached = _cached;
            if (cached is null)
                return false;
            var now = _clock.GetUtcNow().UtcDateTime;
            // Paid only while the last successful validation is at most 7 days old, so an expired
            // grace window turns this off even before any revalidation runs. Exactly 7 days still
            // counts as paid.
            return now - cached.LastValidatedUtc <= OfflineGraceWindow;
        }
    }

    public bool IsFree => !IsPaid;

    // The Core tier shows only the newest sessions of the day; Pro shows them all.
    public int? FreeSessionLimit => IsPaid ? null : FreeTierSessionLimit;

    public DateTime? LastValidatedUtc => _cached?.LastValidatedUtc;

    public string? LastActivationErrorMessage { get; private set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public CoreTierService(
        ILicenseStore store,
        ILemonSqueezyLicenseClient client,
        string instanceName,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(client);
        // Runs before trimming, so a name that is only whitespace throws here and never reaches
        // the suffix fallback.
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceName);

        _store = store;
        _client = client;
        _instanceName = SanitizeInstanceName(instanceName);
        _clock = clock ?? TimeProvider.System;
        Reload();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static string SanitizeInstanceName(string raw)
    {
        // Names of 3 or more characters after trimming are used unchanged. Shorter ones get an OS
        // suffix, so "ab" becomes "ab-core-windows" on Windows.
        string instanceName = raw.Trim();
        if (instanceName.Length >= 3)
            return instanceName;

        return OperatingSystem.IsWindows()
            ? $"{instanceName}-core-windows"
            : OperatingSystem.IsMacOS() ? $"{instanceName}-core-macos" : $"{instanceName}-core-desktop";
    }

    public void Reload()
    {
        _stateLock.Wait();
        try
        {
            var result = _store.Read();
            switch (result.Status)
            {
                case LicenseStoreStatus.Found:
                    _cached = result.Value;
                    break;
                case LicenseStoreStatus.Empty:
                    _cached = null;
                    _isPaid = false;
                    return;
                // Leaves both the cached record and the paid bit unchanged, so a read that fails
                // keeps whatever state was already held.
                case LicenseStoreStatus.Unavailable:
                    return;
            }

            // Recomputed from the stored timestamp, so a record loaded after more than 7 days
            // offline starts unpaid even though it is kept in the cache.
            _isPaid = _cached is not null
                         && _clock.GetUtcNow().UtcDateTime - _cached.LastValidatedUtc <= OfflineGraceWindow;
        }
        finally
        {
            _stateLock.Release();
        }
    }

    // Call when the user enters a license key. Returns Success when the key was activated and stored,
    // a specific error otherwise.
    public async Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var trimmed = licenseKey?.Trim();
        // Holding the lock across the network call serializes activation with validation and
        // deactivation, so a stale record cannot overwrite a fresh one.
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Cleared on every call, so the message always belongs to the most recent attempt,
            // including an empty key.
            LastActivationErrorMessage = null;
            if (string.IsNullOrWhiteSpace(trimmed))
                return ActivationResult.InvalidKey;

            var response = await _client.ActivateAsync(trimmed!, _instanceName, ct).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case ActivationOutcome.Activated:
                    var record = new StoredLicense
                    {
                        Key = trimmed!,
                        InstanceId = response.InstanceId,
                        LastValidatedUtc = _clock.GetUtcNow().UtcDateTime,
                    };
                    // Any outcome other than Unavailable counts as stored. Nothing is cached when
                    // the write is Unavailable, so the key is not unlocked for this session.
                    if (_store.Write(record) != LicenseStoreWriteOutcome.Unavailable)
                    {
                        _cached = record;
                        _isPaid = true;
                        return ActivationResult.Success;
                    }
                    LastActivationErrorMessage = "The license could not be saved on this device.";
                    return ActivationResult.StoreUnavailable;
                case ActivationOutcome.Rejected:
                    LastActivationErrorMessage = response.ErrorMessage;
                    return ActivationResult.InvalidKey;
                case ActivationOutcome.NetworkUnavailable:
                    LastActivationErrorMessage = response.ErrorMessage;
                    return ActivationResult.NetworkUnavailable;
                default:
                    return ActivationResult.InvalidKey;
            }
        }
        finally
        {
            _stateLock.Release();
        }
    }

    // Re-validate the stored license if more than `RevalidateAfter` has passed since the last check.
    // Without a stored license there is nothing to validate — `ActivateAsync` is the seam that creates one.
    public async Task<ValidationResult> EnsureValidatedAsync(CancellationToken ct = default)
    {
        // Lock-free fast path. A record validated within the last 24 hours returns Valid without
        // waiting on the lock.
        var snapshot = _cached;
        if (snapshot is null)
            return ValidationResult.Skipped;
        if (_clock.GetUtcNow().UtcDateTime - snapshot.LastValidatedUtc <= RevalidateAfter)
            return ValidationResult.Valid;

        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the lock, because another caller may have revalidated,
            // invalidated or deactivated while this one waited.
            var current = _cached;
            if (current is null)
                return ValidationResult.Skipped;

            var now = _clock.GetUtcNow().UtcDateTime;
            var sinceValidation = now - current.LastValidatedUtc;
            bool withinRevalidateWindow = sinceValidation <= RevalidateAfter;
            if (withinRevalidateWindow)
            {
                return ValidationResult.Valid;
            }

            var response = await _client.ValidateAsync(current.Key, current.InstanceId, ct).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case ValidationOutcome.Valid:
                    var refreshed = current with { LastValidatedUtc = now };
                    // The write outcome is ignored, so the refreshed timestamp may live only in
                    // memory until the next successful write.
                    _store.Write(refreshed);
                    _cached = refreshed;
                    _isPaid = true;
                    return ValidationResult.Valid;
                case ValidationOutcome.Invalid:
                    _store.Clear();
                    _cached = null;
                    _isPaid = false;
                    return ValidationResult.Invalid;
                case ValidationOutcome.NetworkUnavailable:
                    // Keep the stored record; fall back to the offline grace window.
                    if (sinceValidation <= OfflineGraceWindow)
                    {
                        _isPaid = true;
                        return ValidationResult.OfflineGrace;
                    }
                    _isPaid = false;
                    return ValidationResult.OfflineExpired;
                default:
                    return ValidationResult.OfflineGrace;
            }
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = _cached;
            // With nothing cached the store is still cleared, because a record may exist on disk
            // that Reload left unloaded after an Unavailable read.
            if (current is null)
            {
                _store.Clear();
                _cached = null;
                _isPaid = false;
                return;
            }

            try
            {
                // Best-effort: deactivation on the license service side just frees a seat slot. Local Clear is what matters.
                await _client.DeactivateAsync(current.Key, current.InstanceId, ct).ConfigureAwait(false);
            }
            catch
            {
                // Swallow — the user already asked to remove this device from the paid set; a network hiccup
                // shouldn't prevent them from actually losing access on this machine.
            }

            // Runs whether the remote call succeeded, failed or threw, so local access is always
            // removed.
            _store.Clear();
            _cached = null;
            _isPaid = false;
        }
        finally
        {
            _stateLock.Release();
        }
    }
}
