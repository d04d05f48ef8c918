namespace Galvoto.Revit.Telemetry.TagAftercare;

/// <summary>Why watching a tagging run's aftercare ended; reported by member name.</summary>
internal enum TagAftercareEndReason
{
    WindowElapsed,
    NewRun,
    DocumentClosed,
    NeverReturned,
    Unloaded
}
