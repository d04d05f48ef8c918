using System.Text.Json;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Configuration profile for the duct-outside labels: a list of rows, each
/// naming the roles whose text is written in that row, in order.
/// </summary>
public sealed class SecondaryGroupLayoutProfile : INamedProfile
{
    public const string Default1Name = "Default 1";
    public const string Default2Name = "Default 2";

    /// <summary>
    /// Only CreateShipped and Create call this, so every instance has passed Validate, and
    /// IsShipped is true only for the two static profiles.
    /// </summary>
    private SecondaryGroupLayoutProfile(
        string name, bool isShipped, IReadOnlyList<IReadOnlyList<DuctInsideLayoutRole>> rows)
    {
        Name = name;
        IsShipped = isShipped;
        Rows = rows;
    }

    public string Name { get; }
    public bool IsShipped { get; }
    public IReadOnlyList<IReadOnlyList<DuctInsideLayoutRole>> Rows { get; }

    /// <summary>The default profile.</summary>
    public static SecondaryGroupLayoutProfile Default1 { get; } = CreateShipped(Default1Name,
            [
                [DuctInsideLayoutRole.Size, DuctInsideLayoutRole.InsulationOrLining, DuctInsideLayoutRole.System],
                [DuctInsideLayoutRole.Elevation, DuctInsideLayoutRole.Length],
                [DuctInsideLayoutRole.Number]
            ]);

    /// <summary>The shipped alternative to <see cref="Default1"/>.</summary>
    public static SecondaryGroupLayoutProfile Default2 { get; } = CreateShipped(Default2Name,
            [
                [DuctInsideLayoutRole.InsulationOrLining],
                [DuctInsideLayoutRole.Number, DuctInsideLayoutRole.Size, DuctInsideLayoutRole.Elevation],
                [DuctInsideLayoutRole.System, DuctInsideLayoutRole.Length]
            ]);

    /// <summary>Every shipped profile.</summary>
    public static IReadOnlyList<SecondaryGroupLayoutProfile> Shipped { get; } =
        [Default1, Default2];

    /// <summary>The profiles that shipped before these names settled, keyed by the old name.</summary>
    public static IReadOnlyDictionary<string, string> FormerShippedNames { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["OES"] = Default1Name,
            ["DNE"] = Default2Name
        };

    /// <summary>Builds a profile from its rows of roles.</summary>
    public static SecondaryGroupLayoutProfile Create(
        string name, IEnumerable<IEnumerable<DuctInsideLayoutRole>> rows)
    {
        Guard.ThrowIfNullOrWhiteSpace(name);
        // Copies each row so later changes to the caller's sequences cannot alter the profile. The
        // explicit lambda return type makes the list an IReadOnlyList of IReadOnlyList, which is
        // the type Validate takes.
        var keptRows = rows.Select(IReadOnlyList<DuctInsideLayoutRole> (row) => row.ToList()).ToList();
        Validate(name, keptRows);
        return new SecondaryGroupLayoutProfile(name, false, keptRows);
    }

    /// <summary>
    /// Parses a profile from its JSON document. Throws <see cref="InvalidOperationException"/>
    /// with the profile name and a specific reason for every kind of malformed input.
    /// </summary>
    public static SecondaryGroupLayoutProfile Parse(string name, string json)
    {
        Guard.ThrowIfNullOrWhiteSpace(name);
        var rows = new List<List<DuctInsideLayoutRole>>();
        try
        {
            // Errors thrown inside this try are InvalidOperationException, so the JsonException
            // catch does not swallow them; they keep their own message.
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // The shape check runs first, so input like {"rows": 5} or a top-level array fails
            // here before the duplicate and unknown-property checks.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("rows", out JsonElement rowsElement)
                || rowsElement.ValueKind != JsonValueKind.Array)
                throw Error(name, "expected an object with a 'rows' list.");
            // Rejects a duplicated key outright, so it does not matter which copy TryGetProperty
            // returned. The name match is ordinal, so "Rows" is reported by the next loop as an
            // unknown setting.
            if (root.EnumerateObject().Count(property => property.Name == "rows") > 1)
                throw Error(name, "'rows' is given more than once.");
            foreach (JsonProperty property in root.EnumerateObject())
                if (property.Name != "rows")
                    throw Error(name, $"unknown setting '{property.Name}'.");

            // Empty inner arrays pass here; Validate rejects them later with a 1-based index, e.g.
            // [["Size"],[]] gives "row 2 is empty."
            foreach (JsonElement rowElement in rowsElement.EnumerateArray())
            {
                if (rowElement.ValueKind != JsonValueKind.Array)
                    throw Error(name, "each entry in 'rows' must be a list of roles.");
                // ToList forces ParseRole to run inside the try, so an unknown role is reported
                // while parsing, before Create is reached.
                rows.Add(rowElement.EnumerateArray()
                    .Select(role => ParseRole(name, role)).ToList());
            }
        }
        catch (JsonException parseFailure)
        {
            // Keeps the parser's exception as the inner exception, which preserves its position
            // details.
            throw Error(name, "the file is not valid JSON.", parseFailure);
        }
        return Create(name, rows);
    }

    /// <summary>The JSON document behind this profile.</summary>
    public Dictionary<string, List<List<string>>> ToDocument() => new(StringComparer.Ordinal)
    {
        ["rows"] = Rows.Select(row => row.Select(role => role.ToString()).ToList()).ToList()
    };

    private static SecondaryGroupLayoutProfile CreateShipped(
        string name, IReadOnlyList<IReadOnlyList<DuctInsideLayoutRole>> rows)
    {
        // Shipped lists are checked during static initialization, so a bad one surfaces as an
        // exception when the type is first used.
        Validate(name, rows);
        return new SecondaryGroupLayoutProfile(name, true, rows);
    }

    private static void Validate(string name, IReadOnlyList<IReadOnlyList<DuctInsideLayoutRole>> rows)
    {
        if (rows.Count == 0)
            throw Error(name, "the 'rows' list is empty.");

        // One set spans all rows, so a role in row 1 that appears again in row 3 is rejected.
        var placed = new HashSet<DuctInsideLayoutRole>();
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            if (rows[rowIndex].Count == 0)
                throw Error(name, $"row {rowIndex + 1} is empty.");
            foreach (DuctInsideLayoutRole role in rows[rowIndex])
            {
                // Catches out-of-range casts such as (DuctInsideLayoutRole)99 from Create callers;
                // the message shows the numeric value.
                if (!Enum.IsDefined(role))
                    throw Error(name, $"unsupported role value '{(int)role}'.");
                if (!placed.Add(role))
                    throw Error(name, $"{role} appears more than once.");
            }
        }
    }

    private static DuctInsideLayoutRole ParseRole(string profileName, JsonElement element)
    {
        // Non-string elements yield a null token, which matches no role name, so they fall through
        // to the error below. For example, 3 is reported as "unknown role '3'".
        string? token = element.ValueKind == JsonValueKind.String ? element.GetString() : null;

        // Matching is ordinal and by name only, so "size" and numeric strings like "0" are both
        // rejected.
        foreach (DuctInsideLayoutRole role in Enum.GetValues<DuctInsideLayoutRole>())
            if (string.Equals(role.ToString(), token, StringComparison.Ordinal))
                return role;

        throw Error(profileName,
            $"unknown role '{token ?? element.ToString()}'. Roles: " +
            $"{string.Join(", ", Enum.GetNames<DuctInsideLayoutRole>())}.");
    }

    /// <summary>
    /// Prefixes every message with the profile name. Only the JSON syntax failure passes an inner
    /// exception.
    /// </summary>
    private static InvalidOperationException Error(
        string profileName, string message, Exception? inner = null) =>
        new($"Duct-outside layout profile '{profileName}': {message}", inner);
}
