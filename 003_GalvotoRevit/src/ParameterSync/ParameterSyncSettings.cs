/*
 * Persisted Parameter Sync configuration: sections, each with a Revit group, its scope fields and
 * source-to-target parameter mappings.
 */
namespace Galvoto.Revit.ParameterSync;

public sealed record ParameterSyncToolSettings(IReadOnlyList<ParameterSyncSectionSetting> Sections);

public sealed record ParameterSyncSectionSetting(
    ParameterSyncRevitElementGroup RevitGroup,
    string? FamilyName,
    string? TypeName,
    bool IsAllTypes,
    IReadOnlyList<ParameterSyncParameterMappingSetting> ParameterMappings,
    string? PrimaryKey = null,
    bool AllSecondaries = false,
    IReadOnlyList<string>? ChosenSecondaries = null);

public sealed record ParameterSyncParameterMappingSetting(
    ParameterSyncParameterIdentity SourceParameter,
    ParameterSyncParameterIdentity TargetParameter);
