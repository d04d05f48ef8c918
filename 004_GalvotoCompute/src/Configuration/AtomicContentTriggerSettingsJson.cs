using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Atomic content trigger settings for one Element content type.
/// The <see cref="TriggerSettings"/> block carries the default
/// MinimumDuctLengthMm / Frequency / DefaultLengthToSkipMm values plus
/// <see cref="DuctAtomicTriggerSettingsJson.DefaultSlope"/>
/// and <see cref="DuctAtomicTriggerSettingsJson.MinimumPipeLengthMm"/>.
/// </summary>
public sealed record AtomicContentTriggerSettingsJson(
    [property: JsonPropertyName("contentType")]
    string ContentType,
    [property: JsonPropertyName("triggerSettings"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DuctAtomicTriggerSettingsJson? TriggerSettings = null);

/// <summary>
/// Atomic content trigger settings for a Duct element. The
/// <see cref="MinimumDuctLengthMm"/> and <see cref="Frequency"/> are the
/// user-provided defaults. <see cref="DefaultSlope"/> and
/// <see cref="MinimumPipeLengthMm"/> are settable after construction.
/// Null values are omitted from the serialized JSON.
/// </summary>
public sealed record DuctAtomicTriggerSettingsJson(
    [property: JsonPropertyName("minimumDuctLengthMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? MinimumDuctLengthMm = null,
    [property: JsonPropertyName("frequency"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? Frequency = null,
    [property: JsonPropertyName("defaultLengthToSkipMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? DefaultLengthToSkipMm = null)
{
    /// <summary>
    /// This is not a constructor parameter, so deserialization assigns it through the setter after
    /// construction, and Deconstruct leaves it out. Record equality and with-copies still include
    /// it.
    /// </summary>
    [property: JsonPropertyName("defaultSlope"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DefaultSlope { get; set; }

    /// <summary>
    /// A null value means no minimum was given, and it is dropped from the saved JSON. Like
    /// DefaultSlope, it can change after the record is built.
    /// </summary>
    [property: JsonPropertyName("minimumPipeLengthMm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MinimumPipeLengthMm { get; set; }
}
