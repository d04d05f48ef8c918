using Galvoto.Revit.Host.Abstractions;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Update;
using System;

namespace Galvoto.Revit.Host;

// Shared state read by UpdateCommand.
// The command can't take constructor dependencies because Revit creates external
// commands with a parameterless constructor.
internal static class UpdateCommandState
{
    public static UpdateService? UpdateService { get; set; }

    public static LoadedCommandPack? CurrentPack { get; set; }

    public static IGalvotoHostServices? HostServices { get; set; }

    // Parked ready-to-apply UpdateInfo.
    // Single slot (one update at a time). Taken and cleared once by the next
    // command run, and ignored once PreconfirmedUpdateLifetime has passed.
    private static readonly object PreconfirmedUpdateGate = new();
    private static UpdateInfo? _preconfirmedUpdate;
    private static DateTime _preconfirmedUpdateExpiresUtc;


    /// <summary>
    /// An entry parked at time t is returned by a take up to just before t+30s; a take at t+30s or
    /// later gets null.
    /// </summary>
    private static readonly TimeSpan PreconfirmedUpdateLifetime = TimeSpan.FromSeconds(30);

    public static void SetPreconfirmedUpdate(UpdateInfo updateInfo)
    {
        if (updateInfo is null)
        {
            throw new ArgumentNullException(nameof(updateInfo));
        }

        // Value and expiry are written together under the lock, so a take never sees one without
        // the other.
        lock (PreconfirmedUpdateGate)
        {
            _preconfirmedUpdate = updateInfo;
            _preconfirmedUpdateExpiresUtc = DateTime.UtcNow + PreconfirmedUpdateLifetime;
        }
    }

    /// <summary>Return the parked update (if not expired) and clear the slot.</summary>
    public static UpdateInfo? TakePreconfirmedUpdate()
    {
        lock (PreconfirmedUpdateGate)
        {
            UpdateInfo? update = _preconfirmedUpdate;
            // A null slot counts as expired, and expiry is inclusive: exactly at the deadline
            // returns null.
            bool expired = update is null || DateTime.UtcNow >= _preconfirmedUpdateExpiresUtc;
            // Cleared before returning, even when expired, so no entry survives a take.
            ClearPreconfirmedUpdate_NoLock();
            return expired ? null : update;
        }
    }

    public static void ClearPreconfirmedUpdate()
    {
        lock (PreconfirmedUpdateGate)
        {
            ClearPreconfirmedUpdate_NoLock();
        }
    }

    private static void ClearPreconfirmedUpdate_NoLock()
    {
        _preconfirmedUpdate = null;
        _preconfirmedUpdateExpiresUtc = default;
    }
}
