/*
 * Converts an ElementFamilySelector to and from a JSON object by hand, so its lists, id and
 * optional settings keep a fixed layout. Read walks the object token by token and sends each
 * property either to a nested JsonSerializer call with the same options or to a scalar read. It
 * builds the selector only on reaching the closing brace. Write always emits the two lists and the
 * id, and each optional member only when it is set, so reading the output back gives the same
 * nulls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Reads and writes <see cref="ElementFamilySelector"/> under the JSON names its attributes give.
/// Properties it does not know (older files' selectionComparison, logicalTagBindings) are skipped,
/// missing lists read as empty, and null optional values are not written.
/// </summary>
public sealed class ElementFamilySelectorJsonConverter : JsonConverter<ElementFamilySelector>
{
    public override ElementFamilySelector? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null selector reads as null. Anything other than an object or null is refused.
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("An element family selector must be a JSON object.");

        // Each slot stays null until its property appears, and a repeated property overwrites the
        // earlier value.
        IReadOnlyList<ElementFamilyTypes>? families = null;
        IReadOnlyList<PhysicalTagBindingJson>? bindings = null;
        IReadOnlyList<AtomicContentTriggerSettingsJson>? triggerSettings = null;
        IReadOnlyList<PlacementConventionJson>? conventions = null;
        string? id = null;
        string? pipeFlow = null;
        bool? isEnabled = null;
        bool? useStandardPlacement = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                // Missing families and bindings become empty arrays and a missing id becomes an
                // empty string. Trigger settings and conventions stay null, so absent and empty
                // remain different.
                return new ElementFamilySelector(
                    families ?? Array.Empty<ElementFamilyTypes>(),
                    bindings ?? Array.Empty<PhysicalTagBindingJson>(),
                    triggerSettings,
                    conventions,
                    id ?? string.Empty)
                {
                    PipeFlow = pipeFlow,
                    IsEnabled = isEnabled,
                    UseStandardPlacement = useStandardPlacement
                };
            }

            var name = reader.GetString();
            // Moves onto the property's value. Each branch below consumes that whole value, so the
            // next Read lands on the following property name or the end of the object.
            reader.Read();
            // Name matching follows PropertyNameCaseInsensitive from the options; the naming
            // policy plays no part.
            var comparison = options.PropertyNameCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool Is(string jsonName) => string.Equals(name, jsonName, comparison);

            // Unknown properties are skipped whole, nested objects and arrays included. Scalar
            // properties accept JSON null and leave their slot null.
            if (Is("elementFamilies"))
                families = JsonSerializer.Deserialize<List<ElementFamilyTypes>>(ref reader, options);
            else if (Is("physicalTagBindings"))
                bindings = JsonSerializer.Deserialize<List<PhysicalTagBindingJson>>(ref reader, options);
            else if (Is("atomicTriggerSettings"))
                triggerSettings = JsonSerializer.Deserialize<List<AtomicContentTriggerSettingsJson>>(ref reader, options);
            else if (Is("placementConventions"))
                conventions = JsonSerializer.Deserialize<List<PlacementConventionJson>>(ref reader, options);
            else if (Is("id"))
                id = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
            else if (Is("pipeFlow"))
                pipeFlow = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
            else if (Is("isEnabled"))
                isEnabled = reader.TokenType == JsonTokenType.Null ? null : reader.GetBoolean();
            else if (Is("useStandardPlacement"))
                useStandardPlacement = reader.TokenType == JsonTokenType.Null ? null : reader.GetBoolean();
            else
                reader.Skip();
        }

        // Running out of input before the closing brace means the object was cut short.
        throw new JsonException("An element family selector ends before its closing brace.");
    }

    public override void Write(Utf8JsonWriter writer, ElementFamilySelector value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The property names are fixed strings that match the names Read compares, whatever naming
        // policy the options set.
        writer.WritePropertyName("elementFamilies");
        JsonSerializer.Serialize(writer, value.ElementFamilies, options);
        writer.WritePropertyName("physicalTagBindings");
        JsonSerializer.Serialize(writer, value.PhysicalTagBindings, options);
        // Optional members are omitted when null, so Read rebuilds them as null rather than as
        // empty.
        if (value.AtomicTriggerSettings is not null)
        {
            writer.WritePropertyName("atomicTriggerSettings");
            JsonSerializer.Serialize(writer, value.AtomicTriggerSettings, options);
        }

        if (value.PlacementConventions is not null)
        {
            writer.WritePropertyName("placementConventions");
            JsonSerializer.Serialize(writer, value.PlacementConventions, options);
        }

        writer.WriteString("id", value.Id);
        if (value.PipeFlow is not null)
            writer.WriteString("pipeFlow", value.PipeFlow);
        if (value.IsEnabled is { } isEnabled)
            writer.WriteBoolean("isEnabled", isEnabled);
        if (value.UseStandardPlacement is { } useStandardPlacement)
            writer.WriteBoolean("useStandardPlacement", useStandardPlacement);
        writer.WriteEndObject();
    }
}
