/*
 * Declares the JSON shape of the tag mapping file as nested positional records. A configuration
 * holds groups, each group holds named instances, and each instance holds selectors that pair
 * element families with physical and logical tag bindings. JsonPropertyName on every property
 * fixes the camelCase keys read from and written to the file.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

public sealed record TagMappingConfiguration(
    [property: JsonPropertyName("groups")] IReadOnlyList<GroupMapping> Groups);

public sealed record GroupMapping(
    [property: JsonPropertyName("group")] ElementGroup Group,
    [property: JsonPropertyName("instances")] IReadOnlyList<InstanceMapping> Instances);

public sealed record InstanceMapping(
    [property: JsonPropertyName("instanceName")] string InstanceName,
    [property: JsonPropertyName("elementFamilySelectors")] IReadOnlyList<ElementFamilySelector> ElementFamilySelectors);

/// <summary>
/// SelectionComparison is the only member of this record declared nullable.
/// </summary>
public sealed record ElementFamilySelector(
    [property: JsonPropertyName("selectionComparison")] string? SelectionComparison,
    [property: JsonPropertyName("elementFamilies")] IReadOnlyList<ElementFamilyTypes> ElementFamilies,
    [property: JsonPropertyName("physicalTagBindings")] IReadOnlyList<PhysicalTagBindingJson> PhysicalTagBindings,
    [property: JsonPropertyName("logicalTagBindings")] IReadOnlyList<LogicalTagBindingJson> LogicalTagBindings);

public sealed record ElementFamilyTypes(
    [property: JsonPropertyName("elementFamilyName")] string ElementFamilyName,
    [property: JsonPropertyName("elementFamilyTypeNames")] IReadOnlyList<string> ElementFamilyTypeNames);
