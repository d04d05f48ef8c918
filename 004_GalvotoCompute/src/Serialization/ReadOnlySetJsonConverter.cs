using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Serialization;

/// <summary>
/// <see cref="System.Text.Json"/> converter factory for <see cref="IReadOnlySet{T}"/> members. It creates a
/// <c>ReadOnlySetJsonConverter&lt;T&gt;</c> for the set's element type.
/// </summary>
public sealed class ReadOnlySetJsonConverter : JsonConverterFactory
{
    /// <summary>
    /// Matches only IReadOnlySet&lt;T&gt; itself; concrete set types such as HashSet&lt;T&gt; keep
    /// default handling.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(IReadOnlySet<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var elementType = typeToConvert.GetGenericArguments()[0];
        var converter = typeof(ReadOnlySetJsonConverter<>).MakeGenericType(elementType);
        // Requires the generic converter to have a parameterless constructor.
        return (JsonConverter)Activator.CreateInstance(converter)!;
    }
}
