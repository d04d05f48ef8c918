/*
 * Carries one aftercare watch's tag counts, timings and end reason for the telemetry event it
 * updates.
 */
using System;
using Galvoto.Client.Api;

namespace Galvoto.Revit.Telemetry.TagAftercare;

internal sealed record TagAftercareResult(
    Guid TelemetryEventId,
    string Profile,
    int Placed,
    int Untouched,
    int Moved,
    int Deleted,
    bool WholeRunUndone,
    int SecondsUntilFirstTouch,
    int SecondsObserved,
    TagAftercareEndReason EndReason)
{
    /// <summary>
    /// The event id and profile are left out, and the end reason is sent as its enum name.
    /// </summary>
    public TelemetryAftercareUpdateRequest ToUpdateRequest() => new(
        Placed, Untouched, Moved, Deleted, WholeRunUndone,
        SecondsUntilFirstTouch, SecondsObserved, EndReason.ToString());
}
