/*
 * Holds one pending write: mapping, element, target parameter and converted value.
 */
namespace Galvoto.Revit.ParameterSync;

internal sealed record ParameterSyncPlannedWrite(
    Guid MappingId,
    long ElementIdValue,
    ParameterSyncParameterIdentity TargetParameterIdentity,
    ParameterSyncConvertedValue Value);
