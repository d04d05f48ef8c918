namespace Galvoto.Revit.Dimensioning;

/// <summary>Per-phase milliseconds for one dimensioning pass.</summary>
public sealed record DimensionRunTimings(
    long CaptureMs,
    long PlanMs,
    long ObstaclesMs,
    long LayoutMs,
    long WriteMs);
