/*
 * Decides whether a feature may run, based on an in-memory copy of the last fetched safety status.
 * That copy is seeded from the on-disk cache at construction and reloaded from disk while it is
 * absent. Refreshes call the unauthenticated status endpoint with a five-second limit. Only a
 * successful fetch replaces the cache file and the in-memory copy, so failures keep the previous
 * basis for decisions. GetDecision never waits on the network, ScheduleRefresh updates in the
 * background, and CheckAsync refreshes first and then decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;

namespace Galvoto.Client.Safety;

/// <summary>
/// Resolves Switch On/Off decisions from the last snapshot and refreshes it from the API out of band.
/// Snapshots are only replaced after a successful fetch, so transient network errors fail open.
/// </summary>
public sealed class SafetySwitchService : ISafetySwitchService
{
    public const string PluginKey = "plugin";
    public const string StatusPath = "api/v1/safety/status";

    /// <summary>
    /// Used by Evaluate when the server leaves the matching title or message blank.
    /// </summary>
    public const string DefaultPluginTitle = "We've paused Galvoto for a moment";
    public const string DefaultPluginMessage = "We found a bug and temporarily turned Galvoto off so your model stays safe. A fix is on the way. Thank you for your patience.";
    public const string DefaultFeatureTitle = "We've paused this feature for a moment";
    public const string DefaultFeatureMessage = "We found a bug in this tool and temporarily turned it off so your model stays safe. Everything else in Galvoto still works. A fix is on the way. Thank you for your patience.";

    /// <summary>
    /// Linked with the caller's token in TryFetchAsync, so a fetch ends at whichever comes first.
    /// </summary>
    public static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Features that must stay usable so users can sign out and report bugs during an incident.</summary>
    public static readonly IReadOnlyCollection<string> AlwaysAllowedFeatures =
    [
        "Account",
        "Help",
        "SendBugReport",
        "Messages"
    ];

    private readonly IGalvotoApiClient _apiClient;
    private readonly SafetyStatusCacheStore _cacheStore;

    /// <summary>
    /// Null means no snapshot is held; GetDecision then allows every feature.
    /// </summary>
    private SafetyStatusData? _snapshot;
    /// <summary>
    /// Holds 0 or 1 and is set by compare-exchange, so at most one background refresh runs at a
    /// time.
    /// </summary>
    private int _refreshRunning;
    private readonly object _snapshotGate = new();

    public SafetySwitchService(IGalvotoApiClient apiClient, SafetyStatusCacheStore cacheStore)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));

        // A cache problem must not stop construction; a null snapshot is retried on the next
        // GetSnapshot.
        try
        {
            _snapshot = _cacheStore.Load();
        }
        catch
        {
            _snapshot = null;
        }
    }

    public SafetyDecision GetDecision(string featureKey)
    {
        if (string.IsNullOrWhiteSpace(featureKey)) { throw new ArgumentException("Feature key cannot be empty.", nameof(featureKey)); }

        var status = GetSnapshot();
        if (status is null) { return Allow("fail-open-no-cache"); }

        // Only GetDecision trims the key; calling Evaluate directly with " Help" would not match
        // the always-allowed list.
        return Evaluate(featureKey.Trim(), status);
    }

    public void ScheduleRefresh()
    {
        // Calls made while a refresh is running are dropped, not queued.
        if (Interlocked.CompareExchange(ref _refreshRunning, 1, 0) != 0)
        {
            return;
        }

        // Runs fire-and-forget: exceptions are swallowed and the flag is reset in finally, so
        // later calls can start a new refresh.
        _ = Task.Run(async () =>
        {
            try
            {
                await RefreshSnapshotAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _refreshRunning, 0);
            }
        });
    }

    public async Task<SafetyDecision> CheckAsync(string featureKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(featureKey)) { throw new ArgumentException("Feature key cannot be empty.", nameof(featureKey)); }

        // Fetch failures, including cancellation of the caller's token, are absorbed by
        // TryFetchAsync. This method then returns a decision from the previous snapshot instead of
        // throwing.
        await RefreshSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return GetDecision(featureKey);
    }

    public static SafetyDecision Evaluate(string featureKey, SafetyStatusData status)
    {
        if (status is null) { throw new ArgumentNullException(nameof(status)); }
        if (string.IsNullOrWhiteSpace(featureKey)) { throw new ArgumentException("Feature key cannot be empty.", nameof(featureKey)); }

        // Checked first and case-sensitively, so "Help" passes even when the whole plugin is off,
        // while "help" does not.
        if (AlwaysAllowedFeatures.Contains(featureKey, StringComparer.Ordinal))
        {
            return Allow("always-allowed");
        }

        // The plugin-wide switch takes precedence over any per-feature setting.
        if (!status.PluginEnabled)
        {
            return Block(
                Prefer(status.PluginTitle, DefaultPluginTitle),
                Prefer(status.PluginMessage, DefaultPluginMessage),
                "plugin-disabled");
        }

        // A feature that is absent from the map, or a null map, means the feature is allowed.
        if (status.Features is not null &&
            status.Features.TryGetValue(featureKey, out var featureStatus) &&
            !featureStatus.Enabled)
        {
            return Block(
                Prefer(featureStatus.Title, DefaultFeatureTitle),
                Prefer(featureStatus.Message, DefaultFeatureMessage),
                $"feature-disabled:{featureKey}");
        }

        return Allow("allowed");
    }

    /// <summary>
    /// While no snapshot is held, every call re-reads the cache file under the lock.
    /// </summary>
    private SafetyStatusData? GetSnapshot()
    {
        lock (_snapshotGate)
        {
            if (_snapshot is not null)
            {
                return _snapshot;
            }

            try
            {
                _snapshot = _cacheStore.Load();
            }
            catch
            {
                _snapshot = null;
            }

            return _snapshot;
        }
    }

    private async Task RefreshSnapshotAsync(CancellationToken cancellationToken)
    {
        var fetched = await TryFetchAsync(cancellationToken).ConfigureAwait(false);
        if (fetched is null)
        {
            return;
        }

        // A failed disk write is ignored; the new snapshot still takes effect in memory for this
        // process.
        try
        {
            _cacheStore.Save(fetched);
        }
        catch (Exception)
        {
        }

        lock (_snapshotGate)
        {
            _snapshot = fetched;
        }
    }

    private async Task<SafetyStatusData?> TryFetchAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(FetchTimeout);
            // Safety status is requested without an access token.
            var snapshot = await _apiClient.GetAsync<SafetyStatusData>(
                    StatusPath,
                    accessToken: null,
                    timeoutCts.Token)
                .ConfigureAwait(false);

            if (snapshot.Features is null)
            {
                // A missing map becomes an empty ordinal dictionary, so the saved and held copies
                // always carry one.
                snapshot = snapshot with { Features = new Dictionary<string, SafetyFeatureStatus>(StringComparer.Ordinal) };
            }

            return snapshot;
        }
        catch (Exception)
        {
            // Any failure, including the timeout, yields null, so the caller keeps the old
            // snapshot.
            return null;
        }
    }

    /// <summary>
    /// Allowed decisions carry an empty title and message; the source string records which rule
    /// matched.
    /// </summary>
    private static SafetyDecision Allow(string source) => new(true, string.Empty, string.Empty, source);

    private static SafetyDecision Block(string title, string message, string source) => new(false, title, message, source);

    /// <summary>
    /// Server text is trimmed; null, empty or whitespace text falls back to the default.
    /// </summary>
    private static string Prefer(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
