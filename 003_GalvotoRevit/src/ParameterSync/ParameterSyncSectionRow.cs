/*
 * Carries one element's source and target values for a single sync mapping, with both parameter
 * identities, their names and the target's storage kind.
 */
namespace Galvoto.Revit.ParameterSync;

internal sealed record ParameterSyncSectionRow(
    long ElementIdValue,
    ParameterSyncParameterIdentity SourceParameterIdentity,
    ParameterSyncParameterIdentity TargetParameterIdentity,
    string SourceParameterName,
    string TargetParameterName,
    ParameterSyncParameterStorageKind TargetStorageKind,
    ParameterSyncParameterValueSnapshot SourceValue,
    ParameterSyncParameterValueSnapshot TargetValue);
