using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration
{
    /// <summary>
    /// User-editable mapping from an Altium tag <c>ElementGroup</c> to Revit
    /// element families, shaped as a nested
    /// <c>group → instance → family[]</c> tree so a group can host many
    /// instance names and each instance can span many families.
    /// </summary>
    /// <remarks>
    /// <see cref="Groups"/> and <see cref="GlobalPlacementSettings"/> are
    /// constructor arguments; the remaining JSON-bound properties
    /// (<see cref="SchemaVersion"/>, <see cref="PipeLeaderConvention"/>,
    /// <see cref="AllowAngledPipeLeaders"/>, <see cref="Ignored"/>,
    /// <see cref="PlacementStyle"/>) are settable properties.
    /// </remarks>
    public sealed record TagMappingConfiguration(
        [property: JsonPropertyName("groups")]
        IReadOnlyList<GroupMapping> Groups,
        [property: JsonPropertyName("globalPlacementSettings")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        GlobalPlacementSettingsJson? GlobalPlacementSettings = null)
    {
        /// <summary>
        /// Two public parameterized constructors exist, so System.Text.Json needs this attribute to
        /// pick one; without it deserialization throws instead of choosing.
        /// </summary>
        [JsonConstructor]
        public TagMappingConfiguration(
            IReadOnlyList<GroupMapping> groups,
            GlobalPlacementSettingsJson? globalPlacementSettings,
            int schemaVersion)
            : this(groups, globalPlacementSettings)
        {
            // A file with no "schemaVersion" passes 0 here, which overwrites the initializer's 2.
            // Files read back carry 0, while instances built in code carry 2.
            SchemaVersion = schemaVersion;
        }

        /// <summary>
        /// Schema version, carried at the top level of the file.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 2;

        /// <summary>
        /// Project-level pipe leader convention.
        /// </summary>
        [JsonPropertyName("pipeLeaderConvention")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PipeLeaderConvention { get; set; }

        /// <summary>
        /// When <c>true</c>, pipe tags may receive angled leaders.
        /// Off by default.
        /// </summary>
        [JsonPropertyName("allowAngledPipeLeaders")]
        public bool AllowAngledPipeLeaders { get; set; } = false;

        /// <summary>
        /// Optional explicit list of ignored families.
        /// </summary>
        [JsonPropertyName("ignored")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<IgnoredFamilies>? Ignored { get; set; }

        /// <summary>
        /// Project-wide default placement style.
        /// </summary>
        [JsonPropertyName("placementStyle")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PlacementStyle { get; set; }
    }

    /// <summary>
    /// Names, for one ElementGroup, the families listed under "ignored".
    /// </summary>
    public sealed record IgnoredFamilies(
        [property: JsonPropertyName("elementGroup")]
        string ElementGroup,
        [property: JsonPropertyName("elementFamilies")]
        IReadOnlyList<ElementFamilyTypes> ElementFamilies);

    /// <summary>
    /// Nothing here skips nulls, so a missing bias axis is written as an explicit JSON null.
    /// </summary>
    public sealed record PlacementBiasJson(
        [property: JsonPropertyName("horizontal")]
        string? Horizontal,
        [property: JsonPropertyName("vertical")]
        string? Vertical);

    /// <summary>
    /// Only FlexPathAnchor is dropped from output when null; Mode is always written, as null if
    /// unset.
    /// </summary>
    public sealed record ZoneOrderingJson(
        [property: JsonPropertyName("mode")]
        string? Mode,
        [property: JsonPropertyName("flexPathAnchor")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? FlexPathAnchor = null);
}
