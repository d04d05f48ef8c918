using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// The elevation's change rule, plus the two elevation-only tag events: a sloped duct and a duct
/// that crosses the view's cut plane.
/// </summary>
public sealed record DuctElevationTagRule(
    DuctContentTagRule Change,
    bool SlopedDuct,
    bool CutPlaneCrossing);

/// <summary>
/// A named set of duct run tag rules: where a size, elevation, insulation or lining tag is given
/// along a run. Content without a rule here (length, number, system) is left to frequency fill.
/// </summary>
public sealed class DuctTagRulesProfile : INamedProfile
{
    public const string GalvotoDefaultName = "GalvoTo default";

    /// <summary>
    /// These are the only top-level keys Parse accepts. The comparison is ordinal, so "Size" is
    /// rejected as unknown.
    /// </summary>
    private static readonly string[] ContentKeys = ["size", "elevation", "insulationThickness", "liningThickness"];

    /// <summary>
    /// Every content type tags after a value change and not on direction changes, and both
    /// elevation events are on.
    /// </summary>
    public static DuctTagRulesProfile GalvotoDefault { get; } = new(
        GalvotoDefaultName,
        isShipped: true,
        new DuctContentTagRule(DuctChangeTags.After, DuctChangeTags.Off),
        new DuctElevationTagRule(new DuctContentTagRule(DuctChangeTags.After, DuctChangeTags.Off), SlopedDuct: true, CutPlaneCrossing: true),
        new DuctContentTagRule(DuctChangeTags.After, DuctChangeTags.Off),
        new DuctContentTagRule(DuctChangeTags.After, DuctChangeTags.Off));

    public static IReadOnlyList<DuctTagRulesProfile> Shipped { get; } = [GalvotoDefault];

    public string Name { get; }
    public bool IsShipped { get; }
    public DuctContentTagRule Size { get; }
    public DuctElevationTagRule Elevation { get; }
    public DuctContentTagRule InsulationThickness { get; }
    public DuctContentTagRule LiningThickness { get; }

    /// <summary>
    /// The constructor is private, so only GalvotoDefault is built as shipped; Create always passes
    /// false.
    /// </summary>
    private DuctTagRulesProfile(
        string name,
        bool isShipped,
        DuctContentTagRule size,
        DuctElevationTagRule elevation,
        DuctContentTagRule insulationThickness,
        DuctContentTagRule liningThickness)
    {
        Name = name;
        IsShipped = isShipped;
        Size = size;
        Elevation = elevation;
        InsulationThickness = insulationThickness;
        LiningThickness = liningThickness;
    }

    public static DuctTagRulesProfile Create(
        string name,
        DuctContentTagRule size,
        DuctElevationTagRule elevation,
        DuctContentTagRule insulationThickness,
        DuctContentTagRule liningThickness)
    {
        Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));
        Guard.ThrowIfNull(size);
        Guard.ThrowIfNull(elevation);
        // elevation.Change is checked on its own, because the record performs no checks on its
        // members.
        Guard.ThrowIfNull(elevation.Change);
        Guard.ThrowIfNull(insulationThickness);
        Guard.ThrowIfNull(liningThickness);

        return new DuctTagRulesProfile(name, isShipped: false, size, elevation, insulationThickness, liningThickness);
    }

    /// <summary>The change rule for a content type, or null for content these rules do not cover.</summary>
    public DuctContentTagRule? ChangeRuleFor(ContentType contentType) => contentType switch
    {
        ContentType.Size => Size,
        ContentType.Elevation => Elevation.Change,
        ContentType.InsulationThickness => InsulationThickness,
        ContentType.LiningThickness => LiningThickness,
        _ => null
    };

    /// <summary>Each content key holds its two change settings; elevation also holds its two events.</summary>
    public static DuctTagRulesProfile Parse(string name, string json)
    {
        Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A top-level array or plain value is rejected before any key is read.
            if (root.ValueKind != JsonValueKind.Object)
                throw Error(name, "expected an object.");

            // Unknown keys are refused before the sections are read, so a misspelt key is named in
            // the error rather than showing up as a missing section.
            foreach (var property in root.EnumerateObject())
            {
                if (Array.IndexOf(ContentKeys, property.Name) < 0)
                    throw Error(name, $"unknown setting '{property.Name}'.");
            }

            // The elevation section is read once and supplies its change rule and both flags.
            var elevation = Section(name, root, "elevation");
            return Create(
                name,
                ParseRule(name, Section(name, root, "size")),
                new DuctElevationTagRule(
                    ParseRule(name, elevation),
                    ReadFlag(name, elevation, "slopedDuct"),
                    ReadFlag(name, elevation, "cutPlaneCrossing")),
                ParseRule(name, Section(name, root, "insulationThickness")),
                ParseRule(name, Section(name, root, "liningThickness")));
        }
        catch (JsonException inner)
        {
            // Only JSON syntax errors are wrapped here. The InvalidOperationException built by
            // Error passes through unchanged.
            throw Error(name, "the file is not valid JSON.", inner);
        }
    }

    /// <summary>Builds the same shape that Parse reads. The name and the shipped flag are not written.</summary>
    public Dictionary<string, Dictionary<string, object>> ToDocument()
    {
        // The elevation entry carries the two flags beside its change settings, matching what
        // Parse reads from that section.
        var elevation = Entry(Elevation.Change);
        elevation["slopedDuct"] = Elevation.SlopedDuct;
        elevation["cutPlaneCrossing"] = Elevation.CutPlaneCrossing;

        return new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal)
        {
            ["size"] = Entry(Size),
            ["elevation"] = elevation,
            ["insulationThickness"] = Entry(InsulationThickness),
            ["liningThickness"] = Entry(LiningThickness)
        };
    }

    /// <summary>
    /// Tags are written by enum name, which is the form ReadTags parses back.
    /// </summary>
    private static Dictionary<string, object> Entry(DuctContentTagRule rule) => new(StringComparer.Ordinal)
    {
        ["valueChange"] = rule.ValueChange.ToString(),
        ["directionChange"] = rule.DirectionChange.ToString()
    };

    private static JsonElement Section(string name, JsonElement root, string key)
    {
        // A section that is absent, null or not an object is an error, because sections have no
        // defaults.
        if (!root.TryGetProperty(key, out var section) || section.ValueKind != JsonValueKind.Object)
            throw Error(name, $"'{key}' is missing or not an object.");
        return section;
    }

    private static DuctContentTagRule ParseRule(string name, JsonElement section)
        => new(ReadTags(name, section, "valueChange"), ReadTags(name, section, "directionChange"));

    private static DuctChangeTags ReadTags(string name, JsonElement section, string key)
    {
        // Both change keys are required and case-sensitive. IsDefined also refuses numeric text
        // such as "99", which Enum.TryParse accepts even though it names no member.
        if (section.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.String
            && Enum.TryParse<DuctChangeTags>(value.GetString(), ignoreCase: false, out var tags)
            && Enum.IsDefined(typeof(DuctChangeTags), tags))
            return tags;
        throw Error(name, $"'{key}' must be one of {string.Join(", ", Enum.GetNames(typeof(DuctChangeTags)))}.");
    }

    private static bool ReadFlag(string name, JsonElement section, string key)
    {
        // An absent flag reads as false, unlike GalvotoDefault, where both flags are true. A flag
        // that is present must be a JSON boolean, so null or the text "true" is an error.
        if (!section.TryGetProperty(key, out var value))
            return false;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Error(name, $"'{key}' must be true or false.")
        };
    }

    /// <summary>
    /// Every message is prefixed with the profile name.
    /// </summary>
    private static InvalidOperationException Error(string profileName, string message, Exception? inner = null)
        => new($"Duct tag rules profile '{profileName}': {message}", inner);
}
