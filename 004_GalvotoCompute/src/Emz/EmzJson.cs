/*
 * Shared System.Text.Json settings and converters for the EMZ wire format. Serialize and
 * Deserialize both use one pair of read-only options with camelCase names, and Deserialize turns a
 * null result into an exception. A kebab-case enum converter rejects numeric enum values. Points
 * and segments are written as plain number arrays of fixed length through EmzTupleJson, which
 * checks the exact count when reading and rejects non-finite values when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Emz;

public static class EmzJson
{
    /// <summary>
    /// Both option sets are built once and frozen, so every caller shares the same instance instead
    /// of building new options for each call.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions(writeIndented: false);

    public static JsonSerializerOptions IndentedOptions { get; } = CreateOptions(writeIndented: true);

    public static string Serialize<T>(T value, bool writeIndented = false)
        => JsonSerializer.Serialize(value, writeIndented ? IndentedOptions : Options);

    public static T Deserialize<T>(string json)
    {
        // A top-level JSON null yields null here, and the check below turns it into an exception
        // so callers never get a null value back.
        T? value = JsonSerializer.Deserialize<T>(json, Options);
        if (value is null)
        {
            throw new JsonException($"EMZ wire JSON for {typeof(T).Name} was null.");
        }

        return value;
    }

    private static JsonSerializerOptions CreateOptions(bool writeIndented)
    {
        JsonSerializerOptions options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            WriteIndented = writeIndented
        };
        // populateMissingResolver fills in the default reflection-based type info resolver, and
        // after this call any change to these options throws.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

/// <summary>
/// Enum member names are written in lower kebab case, so a member named TopLeft becomes "top-left",
/// and numeric values such as 2 are rejected on read.
/// </summary>
public sealed class EmzKebabEnumConverter<TEnum> : JsonStringEnumConverter<TEnum>
    where TEnum : struct, Enum
{
    public EmzKebabEnumConverter()
        : base(JsonNamingPolicy.KebabCaseLower, allowIntegerValues: false)
    {
    }
}

internal sealed class EmzPointJsonConverter : JsonConverter<EmzPoint>
{
    public override EmzPoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A point is sent as [x, y].
        double[] values = EmzTupleJson.ReadFixed(ref reader, count: 2, "point");
        return new EmzPoint(values[0], values[1]);
    }

    public override void Write(Utf8JsonWriter writer, EmzPoint value, JsonSerializerOptions options)
        => EmzTupleJson.Write(writer, value.X, value.Y);
}

internal sealed class EmzObstacleSegmentJsonConverter : JsonConverter<EmzObstacleSegment>
{
    public override EmzObstacleSegment Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Order on the wire: [x0, y0, x1, y1, halfThicknessMm].
        double[] values = EmzTupleJson.ReadFixed(ref reader, count: 5, "model segment");
        return new EmzObstacleSegment(values[0], values[1], values[2], values[3], values[4]);
    }

    public override void Write(Utf8JsonWriter writer, EmzObstacleSegment value, JsonSerializerOptions options)
        => EmzTupleJson.Write(writer, value.X0, value.Y0, value.X1, value.Y1, value.HalfThicknessMm);
}

internal sealed class EmzLeaderSegmentJsonConverter : JsonConverter<EmzLeaderSegment>
{
    public override EmzLeaderSegment Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        double[] values = EmzTupleJson.ReadFixed(ref reader, count: 4, "leader segment");
        return new EmzLeaderSegment(values[0], values[1], values[2], values[3]);
    }

    public override void Write(Utf8JsonWriter writer, EmzLeaderSegment value, JsonSerializerOptions options)
        => EmzTupleJson.Write(writer, value.X0, value.Y0, value.X1, value.Y1);
}

internal static class EmzTupleJson
{
    /// <summary>
    /// The reader must be on the StartArray token, and it is left on the matching EndArray, as a
    /// converter's Read requires. For count 2, [1,2,3] fails at the third number and [1] fails with
    /// "got 1".
    /// </summary>
    public static double[] ReadFixed(ref Utf8JsonReader reader, int count, string label)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"EMZ {label} must be a JSON array of {count} numbers.");
        }

        double[] values = new double[count];
        int index = 0;
        while (reader.Read() && reader.TokenType is not JsonTokenType.EndArray)
        {
            if (reader.TokenType is not JsonTokenType.Number || index >= count)
            {
                throw new JsonException($"EMZ {label} must be a JSON array of exactly {count} numbers.");
            }

            values[index++] = reader.GetDouble();
        }

        if (index != count)
        {
            throw new JsonException($"EMZ {label} must be a JSON array of exactly {count} numbers; got {index}.");
        }

        return values;
    }

    public static void Write(Utf8JsonWriter writer, params double[] values)
    {
        writer.WriteStartArray();
        foreach (double value in values)
        {
            // JSON has no NaN or Infinity, so these values are rejected before anything is
            // written, although the array has already been opened.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new JsonException("EMZ wire coordinates must be finite numbers.");
            }

            writer.WriteNumberValue(value);
        }

        writer.WriteEndArray();
    }
}
