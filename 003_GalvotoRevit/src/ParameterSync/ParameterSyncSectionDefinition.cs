/*
 * Each section definition bundles an optional Revit group, a scope and a list of parameter
 * mappings.
 */
namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Each mapping has its own id and links one source parameter to one target parameter.
/// </summary>
public sealed record ParameterSyncParameterMapping(
    Guid MappingId,
    ParameterSyncParameterIdentity SourceParameter,
    ParameterSyncParameterIdentity TargetParameter);

public sealed record ParameterSyncSectionDefinition(
    Guid SectionId,
    ParameterSyncRevitElementGroup? RevitGroup,
    ParameterSyncScopeSelection Scope,
    IReadOnlyList<ParameterSyncParameterMapping> ParameterMappings);
