using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// System.Text.Json uses the converter named here for this type instead of its default handling, so
/// the property names and null-skipping rules below apply only as far as that converter honours
/// them. Record equality compares the two lists by reference, so selectors holding equal but
/// separately built lists are unequal.
/// </summary>
[JsonConverter(typeof(ElementFamilySelectorJsonConverter))]
public sealed record ElementFamilySelector(
    [property: JsonPropertyName("elementFamilies")]
    IReadOnlyList<ElementFamilyTypes> ElementFamilies,
    [property: JsonPropertyName("physicalTagBindings")]
    IReadOnlyList<PhysicalTagBindingJson> PhysicalTagBindings,
    [property: JsonPropertyName("atomicTriggerSettings"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<AtomicContentTriggerSettingsJson>? AtomicTriggerSettings = null,
    [property: JsonPropertyName("placementConventions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<PlacementConventionJson>? PlacementConventions = null,
    [property: JsonPropertyName("id")]
    string Id = "")
{
    /// <summary>Optional pipe flow value for pipe MEP connectors.</summary>
    [JsonPropertyName("pipeFlow"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PipeFlow { get; set; }

    /// <summary>
    /// Master enable flag for this selector. When <c>true</c> or omitted,
    /// the selector is active; when <c>false</c>, it is suppressed.
    /// Default: <c>true</c>. See also <see cref="IsActive"/> and
    /// <see cref="PhysicalTagBindingJson.IsEnabled"/>.
    /// </summary>
    [JsonPropertyName("isEnabled"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsEnabled { get; set; }

    /// <summary>
    /// Computed convenience property: <c>true</c> unless
    /// <see cref="IsEnabled"/> is explicitly <c>false</c>.
    /// This property is read-only and not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => IsEnabled ?? true;

    /// <summary>
    /// Optional flag for the standard placement processing of Elements
    /// matching this selector. Omitted from the serialized JSON when null.
    /// </summary>
    [JsonPropertyName("useStandardPlacement"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? UseStandardPlacement { get; set; }
}
