/*
 * Defines the JSON shapes for placement configuration: a per-content-type convention with its
 * zones and optional orientation, ordering, priority and bias, zone references, and global padding
 * and offset settings. Optional members default to null and are omitted when written, so
 * serialized output carries only values that were set.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Only ContentType and Zones are required; the priority and bias maps are keyed by string.
/// </summary>
public sealed record PlacementConventionJson(
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("zones")] IReadOnlyList<ZoneReferenceJson> Zones,
    [property: JsonPropertyName("orientation")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Orientation = null,
    [property: JsonPropertyName("zoneOrdering")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ZoneOrderingJson? ZoneOrdering = null,
    [property: JsonPropertyName("contentTypePriority")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, int>? ContentTypePriority = null,
    [property: JsonPropertyName("contentTypeBias")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, PlacementBiasJson>? ContentTypeBias = null);

/// <summary>
/// A null CenterSpanFactor is left out of the written JSON rather than written as null.
/// </summary>
public sealed record ZoneReferenceJson(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("centerSpanFactor")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? CenterSpanFactor = null);

/// <summary>
/// Every setting is nullable, so a missing key stays distinct from an explicit zero.
/// </summary>
public sealed record GlobalPlacementSettingsJson(
    [property: JsonPropertyName("tagToTagPadding")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? TagToTagPadding = null,
    [property: JsonPropertyName("sameHostTagPadding")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? SameHostTagPadding = null,
    [property: JsonPropertyName("modelGeometryPadding")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? ModelGeometryPadding = null,
    [property: JsonPropertyName("insideHostInset")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? InsideHostInset = null,
    [property: JsonPropertyName("outsideHostOffset")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? OutsideHostOffset = null,
    [property: JsonPropertyName("overflowTagClearance")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? OverflowTagClearance = null);

/// <summary>
/// Result of reading an optional tag-mapping file. Loaded differs from Unavailable so
/// that connected read failures are passed through instead of converted to absence.
/// </summary>
public abstract record TagMappingReadResult
{
    /// <summary>
    /// The private constructor allows only the nested records to derive, so a match on Loaded and
    /// Unavailable covers every case.
    /// </summary>
    private TagMappingReadResult()
    {
    }

    public sealed record Loaded(TagMappingConfiguration Configuration) : TagMappingReadResult;

    /// <summary>
    /// Carries the failure itself, so callers can report why the file could not be read.
    /// </summary>
    public sealed record Unavailable(ConfigurationFileFailure Failure) : TagMappingReadResult;
}
