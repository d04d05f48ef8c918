/*
 * Holds one tag binding read from or written to JSON: its id, the content types it covers and the
 * tag family and type to use, with an enable flag that counts as on when absent.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Only IsEnabled among the constructor values is dropped from output when null; the other four are
/// written even when null.
/// </summary>
public sealed record PhysicalTagBindingJson(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("coveredContentTypes")]
    IReadOnlyList<string> CoveredContentTypes,
    [property: JsonPropertyName("tagFamilyName")]
    string TagFamilyName,
    [property: JsonPropertyName("tagFamilyTypeName")]
    string TagFamilyTypeName,
    [property: JsonPropertyName("isEnabled"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? IsEnabled = null)
{
    /// <summary>
    /// Init-only, so it can be set in an object initializer or by deserialization but not changed
    /// afterwards.
    /// </summary>
    [JsonPropertyName("allowIncompleteTag"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AllowIncompleteTag { get; init; }

    /// <summary>
    /// <c>true</c> unless <see cref="IsEnabled"/> is explicitly <c>false</c>.
    /// Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => IsEnabled ?? true;
}
