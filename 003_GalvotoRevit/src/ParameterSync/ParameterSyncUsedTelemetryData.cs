namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Attributes of the telemetry event that reports parameter sync being used.
/// </summary>
public sealed record ParameterSyncUsedTelemetryData(string Operation, int SectionCount);
