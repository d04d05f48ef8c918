/*
 * Reads a JSON array into a set and writes a set back out as a JSON array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Serialization;

public sealed class ReadOnlySetJsonConverter<T> : JsonConverter<IReadOnlySet<T>>
{
    /// <summary>
    /// With HandleNull false, System.Text.Json handles a JSON null itself rather than calling Read.
    /// </summary>
    public override bool HandleNull => false;

    public override IReadOnlySet<T> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var list = JsonSerializer.Deserialize<List<T>>(ref reader, options);
        // Duplicate entries in the array collapse into a single set member.
        return ReadOnlySetHelper.Create(new HashSet<T>(list ?? []));
    }

    public override void Write(
        Utf8JsonWriter writer,
        IReadOnlySet<T> value,
        JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.ToList(), options);
}
