/*
 * Names one family and the type names in it that a selector covers, under fixed JSON names.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

public sealed record ElementFamilyTypes(
    [property: JsonPropertyName("elementFamilyName")] string ElementFamilyName,
    [property: JsonPropertyName("elementFamilyTypeNames")] IReadOnlyList<string> ElementFamilyTypeNames);
