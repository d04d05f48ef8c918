using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Elements;

/// <summary>
/// Immutable identity of a Revit element that can live in the host document or a
/// linked document. Element ids of different documents are separate spaces, so
/// <see cref="ElementId"/> alone is not enough when callers cross document boundaries.
/// </summary>
/// <remarks>
/// Host-only elements use <see cref="None"/> as the link key. Linked elements use a
/// positive <see cref="LinkInstanceId"/> plus the element id inside that linked
/// document. Keep <see cref="ToStorageString"/> stable: it is intended for DTOs,
/// snapshot payloads, and JSON property names where a compact scalar key is easier
/// to carry than an object.
/// </remarks>
[JsonConverter(typeof(ElementKeyJsonConverter))]
public readonly record struct ElementKey(long ElementId, long LinkInstanceId = 0) : IComparable<ElementKey>
{
    private const string LinkPrefix = "link:";

    /// <summary>No element / unresolved host identity.</summary>
    public static ElementKey None => default;

    /// <summary>
    /// A key such as (0, link 3) is neither None nor valid.
    /// </summary>
    public bool IsNone => ElementId == 0 && LinkInstanceId == 0;

    public bool IsLinked => LinkInstanceId > 0 && ElementId > 0;

    public bool IsHost => LinkInstanceId == 0 && ElementId > 0;

    /// <summary>False for <see cref="None"/> or negative component values.</summary>
    public bool IsValid => ElementId > 0 && LinkInstanceId >= 0;

    public static ElementKey Host(long elementId) => new(elementId, 0);

    /// <summary>
    /// The argument order is link first, the reverse of the constructor's.
    /// </summary>
    public static ElementKey Linked(long linkInstanceId, long elementId) =>
        new(elementId, linkInstanceId);

    /// <summary>
    /// Canonical persisted/string form. Host keys stay numeric (<c>"12345"</c>)
    /// for readable payloads. Linked keys use <c>"link:&lt;rvtId&gt;:&lt;elementId&gt;"</c>.
    /// </summary>
    public string ToStorageString()
    {
        // Anything not linked, None included, writes only ElementId, so None gives "0".
        if (!IsLinked)
            return ElementId.ToString(CultureInfo.InvariantCulture);
        return $"{LinkPrefix}{LinkInstanceId.ToString(CultureInfo.InvariantCulture)}:{ElementId.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Parses the storage form round-tripped by <see cref="ToStorageString"/>.
    /// Accepts a bare host id (<c>"12345"</c>), defaulting <c>LinkInstanceId</c>
    /// to zero, and the linked form (<c>"link:&lt;rvtId&gt;:&lt;elementId&gt;"</c>).
    /// Sets <paramref name="key"/> to <see cref="None"/> and returns false on failure.
    /// </summary>
    public static bool TryParseStorageString(string? text, out ElementKey key)
    {
        key = None;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string t = text.Trim();
        if (t.StartsWith(LinkPrefix, StringComparison.Ordinal))
        {
            string rest = t[LinkPrefix.Length..];
            int split = rest.IndexOf(':');
            // This rejects "link:5" with no second colon, "link::5" with an empty link part, and
            // "link:5:" with a trailing colon. For "link:3:4:5" the split is at the first colon,
            // and "4:5" then fails to parse.
            if (split <= 0 || split == rest.Length - 1)
                return false;
            if (!long.TryParse(rest[..split], NumberStyles.Integer, CultureInfo.InvariantCulture, out long linkId) ||
                !long.TryParse(rest[(split + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out long eid) ||
                linkId <= 0 || eid <= 0)
                return false;
            // For example, "link:7:42" gives ElementId 42 with LinkInstanceId 7.
            key = Linked(linkId, eid);
            return true;
        }

        // Zero and negatives fail, so "0", the storage form of None, is not accepted here.
        if (!long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) || id <= 0)
            return false;
        key = Host(id);
        return true;
    }

    /// <summary>
    /// Human-readable label for UI surfaces. Linked elements include the host-side
    /// link identity so users do not have to infer which model a bare id belongs to.
    /// </summary>
    public string FormatForDisplay(string? linkName = null)
    {
        string elementText = ElementId.ToString(CultureInfo.InvariantCulture);
        if (!IsLinked)
            return elementText;

        string linkText = !string.IsNullOrWhiteSpace(linkName)
            ? linkName.Trim()
            : $"link {LinkInstanceId.ToString(CultureInfo.InvariantCulture)}";
        // For example, element 42 in link 7 with no name shows "42 (link 7)".
        return $"{elementText} ({linkText})";
    }

    public int CompareTo(ElementKey other)
    {
        // Host keys (link 0) sort before every linked key, so Host(900) precedes Linked(1, 5).
        // Keys with the same link sort by element id.
        int byLink = LinkInstanceId.CompareTo(other.LinkInstanceId);
        return byLink != 0 ? byLink : ElementId.CompareTo(other.ElementId);
    }

    public override string ToString() => ToStorageString();
}

/// <summary>
/// Strict JSON marshaler for <see cref="ElementKey"/>. Always emits the storage
/// string ("link:&lt;rvtId&gt;:&lt;elementId&gt;" for linked, bare id for host) so
/// consumers see a predictable scalar shape. Never silently rewrites a mangled key.
/// </summary>
public sealed class ElementKeyJsonConverter : JsonConverter<ElementKey>
{
    public override ElementKey Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A bare JSON number such as 12345 is rejected; only the quoted string form is read.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException($"Expected string for {nameof(ElementKey)}, got {reader.TokenType}.");
        return ParseJsonText(reader.GetString());
    }

    public override void Write(
        Utf8JsonWriter writer,
        ElementKey value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(FormatJsonText(value));
    }

    public override ElementKey ReadAsPropertyName(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        return ParseJsonText(reader.GetString());
    }

    public override void WriteAsPropertyName(
        Utf8JsonWriter writer,
        ElementKey value,
        JsonSerializerOptions options)
    {
        writer.WritePropertyName(FormatJsonText(value));
    }

    private static string FormatJsonText(ElementKey value)
    {
        // Linked keys require their link id; refusing the write is preferable to
        // silently dropping it and merging with an unlinked dictionary entry.
        if (!value.IsValid && !value.IsNone)
            throw new JsonException($"Cannot serialize invalid {nameof(ElementKey)} (ElementId={value.ElementId}, LinkInstanceId={value.LinkInstanceId}).");
        return value.ToStorageString();
    }

    /// <summary>
    /// Accepts the canonical storage form ("link:&lt;rvtId&gt;:&lt;elementId&gt;" /
    /// "&lt;hostId&gt;"). Empty/null raw text is
    /// rejected — callers should send "0" for the "no key" case (see
    /// <see cref="ElementKey.None"/>). Accepting unparseable input as
    /// <see cref="ElementKey.None"/> would silently mask element-id bugs in
    /// upstream emitters.
    /// </summary>
    private static ElementKey ParseJsonText(string? raw)
    {
        // TryParseStorageString rejects "0", so this check is what lets None round-trip.
        // Surrounding whitespace is ignored.
        if (string.Equals(raw?.Trim(), ElementKey.None.ToStorageString(), StringComparison.Ordinal))
            return ElementKey.None;
        if (ElementKey.TryParseStorageString(raw, out ElementKey parsed))
            return parsed;
        throw new JsonException($"Invalid {nameof(ElementKey)} value '{raw}'.");
    }
}
