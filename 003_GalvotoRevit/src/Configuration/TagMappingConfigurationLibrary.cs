/*
 * Immutable records describe tag-mapping presets: an imported preset with its metadata, a
 * configuration paired with its unclassified elements, and per-preset summary rows.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Domain defaults to HVAC and the unclassified list defaults to null when callers omit them.
/// </summary>
public sealed record ImportedTagMappingPreset(
    string Name,
    string CreatedBy,
    DateTime CreatedAtUtc,
    TagMappingConfiguration Config,
    TagMappingPresetDomain Domain = TagMappingPresetDomain.HVAC,
    IReadOnlyList<TagMappingPresetUnclassifiedElement>? UnclassifiedElements = null);

/// <summary>
/// Unlike on the imported preset, the unclassified list here cannot be null.
/// </summary>
public sealed record TagMappingPresetSetup(
    TagMappingConfiguration Config,
    IReadOnlyList<TagMappingPresetUnclassifiedElement> UnclassifiedElements);

public sealed record TagMappingPresetUnclassifiedElement(
    string ElementGroup,
    string FamilyName,
    string TypeName,
    int UsageCount,
    string Rationale);

public sealed record TagMappingPresetSummary(
    string Id,
    string Name,
    DateTime LastModifiedUtc,
    string CreatedBy,
    int TagBindingCount,
    string FilePath,
    bool CanDelete,
    TagMappingPresetDomain Domain);
