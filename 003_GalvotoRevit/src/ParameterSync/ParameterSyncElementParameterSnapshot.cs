/*
 * Pairs an element's numeric id with snapshots of its source and target parameter values.
 */
namespace Galvoto.Revit.ParameterSync;

public sealed record ParameterSyncElementParameterSnapshot(
    long ElementIdValue,
    ParameterSyncParameterValueSnapshot SourceValue,
    ParameterSyncParameterValueSnapshot TargetValue);
