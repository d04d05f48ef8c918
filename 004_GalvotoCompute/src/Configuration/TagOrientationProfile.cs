using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Galvoto.Compute.Configuration;

/// <summary>A named tag orientation matrix for the configurable instances.</summary>
public sealed class TagOrientationProfile : INamedProfile
{
    /// <summary>
    /// Names of the three shipped profiles, passed to CreateShipped when Shipped is built.
    /// </summary>
    public const string AllDefaultName = "All default";
    public const string AllAlwaysHorizontalName = "All always horizontal";
    public const string AllPreferHorizontalName = "All prefer horizontal";

    // Only these groups own instances that can change orientation.
    private static readonly ElementGroup[] ConfigurableGroups =
    [
        ElementGroup.Duct, ElementGroup.FlexDuct, ElementGroup.DuctFitting,
        ElementGroup.DuctAccessory, ElementGroup.AirTerminal, ElementGroup.MechanicalEquipment,
        ElementGroup.GenericModel, ElementGroup.PipeAccessory
    ];

    /// <summary>
    /// Keyed by group and exact, case-sensitive instance name; shipped profiles hold every
    /// configurable instance, user profiles only the ones they listed.
    /// </summary>
    private readonly IReadOnlyDictionary<(ElementGroup Group, string Instance), InstanceTagOrientation> _orientations;

    /// <summary>
    /// Private, so a profile comes only from Create, which validates its entries, or from
    /// CreateShipped.
    /// </summary>
    private TagOrientationProfile(
        string name, bool isShipped,
        IReadOnlyDictionary<(ElementGroup Group, string Instance), InstanceTagOrientation> orientations)
    {
        Name = name;
        IsShipped = isShipped;
        _orientations = orientations;
    }

    public string Name { get; }

    public bool IsShipped { get; }

    /// <summary>The configurable instances, as the catalog names group and instance.</summary>
    public static IReadOnlyList<(ElementGroup Group, string Instance)> ConfigurableInstances { get; } =
        InstanceBehaviorRegistry.Definitions
            .Where(definition => ConfigurableGroups.Contains(definition.Group)
                                 && definition.SupportedContentTypes.Count > 0)
            .Select(definition => (definition.Group, definition.InstanceName))
            .ToList();

    /// <summary>The shipped default, with every instance Default.</summary>
    public static TagOrientationProfile AllDefault { get; } =
        CreateShipped(AllDefaultName, InstanceTagOrientation.Default);

    /// <summary>The shipped orientation matrices, in menu order.</summary>
    public static IReadOnlyList<TagOrientationProfile> Shipped { get; } =
    [
        AllDefault,
        CreateShipped(AllAlwaysHorizontalName, InstanceTagOrientation.AlwaysHorizontal),
        CreateShipped(AllPreferHorizontalName, InstanceTagOrientation.PreferHorizontal)
    ];

    public InstanceTagOrientation For(ElementGroup group, string instanceName)
    {
        // Instances absent from the map read as Default, so a partial user profile leaves its
        // unlisted instances at Default.
        return _orientations.TryGetValue((group, instanceName), out var orientation)
            ? orientation
            : InstanceTagOrientation.Default;
    }

    public static TagOrientationProfile Create(
        string name, IEnumerable<KeyValuePair<(ElementGroup Group, string Instance), InstanceTagOrientation>> orientations)
    {
        Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));
        var values = new Dictionary<(ElementGroup Group, string Instance), InstanceTagOrientation>();
        foreach (var entry in orientations)
        {
            // Linear search of the configurable list by tuple equality, so the instance name must
            // match the registry name exactly, including case.
            if (!ConfigurableInstances.Contains(entry.Key))
            {
                throw new InvalidOperationException(
                    $"Tag orientation profile '{name}': {entry.Key.Group} {entry.Key.Instance} does not take a tag orientation.");
            }

            // Create is public, so a cast integer outside the enum could otherwise get in; Parse
            // itself only yields defined values.
            if (!Enum.IsDefined(typeof(InstanceTagOrientation), entry.Value))
            {
                throw new InvalidOperationException(
                    $"Tag orientation profile '{name}': unsupported orientation value '{(int)entry.Value}'.");
            }

            // A repeated key overwrites the earlier value, so the last entry for an instance wins.
            values[entry.Key] = entry.Value;
        }

        return new TagOrientationProfile(name, isShipped: false, values);
    }

    /// <summary>Reads a profile file.</summary>
    public static TagOrientationProfile Parse(string name, string json)
    {
        Guard.ThrowIfNullOrWhiteSpace(name, nameof(name));
        var entries = new List<KeyValuePair<(ElementGroup Group, string Instance), InstanceTagOrientation>>();
        try
        {
            using var document = JsonDocument.Parse(json);
            // The root must be an object holding an 'instances' object; this and the other
            // InvalidOperationExceptions thrown inside the try pass through the JsonException
            // catch unchanged.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("instances", out var instances)
                || instances.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException(
                    $"Tag orientation profile '{name}': expected an object with an 'instances' object.");
            }

            foreach (var groupEntry in instances.EnumerateObject())
            {
                // An unknown group name fails before its value is checked to be an object.
                var group = ParseGroup(name, groupEntry.Name);
                if (groupEntry.Value.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException(
                        $"Tag orientation profile '{name}': '{groupEntry.Name}' must be an object.");
                }

                foreach (var instanceEntry in groupEntry.Value.EnumerateObject())
                {
                    // Entries are stored under the name returned here, so names that canonicalize
                    // alike share one entry.
                    var instanceName = LegacyInstanceNames.Canonicalize(group, instanceEntry.Name);
                    var orientation = ParseOrientation(name, instanceEntry.Value);
                    var migrated = !string.Equals(instanceName, instanceEntry.Name, StringComparison.Ordinal);
                    // A name already in canonical form beats a rewritten one in either order. If
                    // rewritten A and canonical B both become B, with values a and b, then
                    // A-then-B adds a and replaces it with b. B-then-A adds b and skips A. Between
                    // two rewritten names, the first one stays.
                    var index = entries.FindIndex(entry =>
                        entry.Key.Group == group && entry.Key.Instance == instanceName);
                    if (index < 0)
                    {
                        entries.Add(new KeyValuePair<(ElementGroup, string), InstanceTagOrientation>(
                            (group, instanceName), orientation));
                    }
                    else if (!migrated)
                    {
                        entries[index] = new KeyValuePair<(ElementGroup, string), InstanceTagOrientation>(
                            (group, instanceName), orientation);
                    }
                }
            }
        }
        catch (JsonException exception)
        {
            // Only JSON syntax errors are wrapped here, with the profile name added.
            throw new InvalidOperationException($"Tag orientation profile '{name}': the file is not valid JSON.", exception);
        }

        // Create still rejects instances outside the configurable set, naming their group and
        // instance.
        return Create(name, entries);
    }

    /// <summary>The file shape that <see cref="Parse(string, string)"/> reads back.</summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> ToDocument()
    {
        // Every configurable instance is written, Default ones included, under its group's enum
        // name so that ParseGroup can read it back.
        var instances = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var (group, instance) in ConfigurableInstances)
        {
            var groupName = group.ToString();
            if (!instances.TryGetValue(groupName, out var byInstance))
            {
                byInstance = new Dictionary<string, string>(StringComparer.Ordinal);
                instances[groupName] = byInstance;
            }

            // The orientation is written as its enum member name, the exact text ParseOrientation
            // matches.
            byInstance[instance] = For(group, instance).ToString();
        }

        return new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.Ordinal)
        {
            ["instances"] = instances
        };
    }

    /// <summary>
    /// Reads ConfigurableInstances, which in turn reads ConfigurableGroups. Static initializers run
    /// in textual order, so both must stay above AllDefault and Shipped, or they would still be
    /// null here.
    /// </summary>
    private static TagOrientationProfile CreateShipped(string name, InstanceTagOrientation orientation)
    {
        return new TagOrientationProfile(
            name,
            isShipped: true,
            ConfigurableInstances.ToDictionary(instance => instance, _ => orientation));
    }

    /// <summary>
    /// Accepts only the eight configurable groups, matched by enum member name including case; any
    /// other ElementGroup throws.
    /// </summary>
    private static ElementGroup ParseGroup(string profileName, string value)
    {
        foreach (var group in ConfigurableGroups)
        {
            if (string.Equals(group.ToString(), value, StringComparison.Ordinal))
            {
                return group;
            }
        }

        throw new InvalidOperationException(
            $"Tag orientation profile '{profileName}': unknown element group '{value}'.");
    }

    private static InstanceTagOrientation ParseOrientation(string profileName, JsonElement value)
    {
        // Non-string values become null and fall to the throwing arm; the names match exactly, so
        // 'default' in lower case is rejected.
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return text switch
        {
            nameof(InstanceTagOrientation.Default) => InstanceTagOrientation.Default,
            nameof(InstanceTagOrientation.AlwaysHorizontal) => InstanceTagOrientation.AlwaysHorizontal,
            nameof(InstanceTagOrientation.PreferHorizontal) => InstanceTagOrientation.PreferHorizontal,
            _ => throw new InvalidOperationException(
                $"Tag orientation profile '{profileName}': unsupported orientation '{value}'.")
        };
    }
}
