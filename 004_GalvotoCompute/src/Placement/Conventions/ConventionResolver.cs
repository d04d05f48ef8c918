/*
 * Resolves which placement convention (an ordered zone list plus orientation, zone ordering,
 * priority and bias settings) applies to an element and content type. The constructor copies JSON
 * overrides into four dictionaries, and fills fields a JSON convention omits from the code
 * defaults. Each lookup then walks those dictionaries, the code-default table and a built-in
 * fallback, stopping at the first hit. It returns the entry with a trace label naming the level
 * that matched. Malformed JSON values throw InvalidOperationException while the resolver is being
 * constructed, not while it resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement.Conventions;

/// <summary>
/// Resolves placement conventions for a given element instance and content type
/// by checking a fallback chain in order.
///
/// Fallback chain (first match wins):
///   1. JSON row-level      ElementFamilySelector.placementConventions (exact contentType, then "*")
///   2. JSON instance-level InstanceMapping.placementConventions       (exact contentType, then "*")
///   3. Code defaults       exact instance + exact contentType
///   4. Code defaults       group wildcard + exact contentType
///   5. Code defaults       exact instance + wildcard contentType
///   6. Code defaults       group wildcard + wildcard contentType
///   7. Global fallback     (last resort)
///
/// The four JSON levels are indexed once at construction time so resolution is a
/// sequence of Dictionary lookups with no JSON access per element.
/// </summary>
public sealed class ConventionResolver
{
    /// <summary>
    /// Content-type key that marks a JSON convention as applying to every content type. It is
    /// compared by exact string equality.
    /// </summary>
    private const string ConventionWildcard = "*";

    /// <summary>
    /// One static entry shared by every resolution that matches nothing else. It offers the four
    /// world zones in the order above, right, left, below and prefers horizontal orientation.
    /// </summary>
    private static readonly ConventionEntry GlobalFallback = new(
        new[]
        {
            new ZoneReference(ZoneTypeName.WorldAboveZone,  SimpleZoneParams.Default),
            new ZoneReference(ZoneTypeName.WorldRightZone,  SimpleZoneParams.Default),
            new ZoneReference(ZoneTypeName.WorldLeftZone,   SimpleZoneParams.Default),
            new ZoneReference(ZoneTypeName.WorldBelowZone,  SimpleZoneParams.Default),
        },
        OrientationPreference.PreferHorizontal);

    /// <summary>
    /// Handed to MappingIndexLookup with the element's group, family and type names to find the
    /// selector row whose id keys the row-level JSON indexes.
    /// </summary>
    private readonly IReadOnlyDictionary<(ElementGroup, string, string), ResolvedMapping> _mappingIndex;
    /// <summary>
    /// Keys are either an instance name or a group wildcard such as "Duct.*", paired with a content
    /// type. A null content type means the entry applies to any content type.
    /// </summary>
    private readonly IReadOnlyDictionary<(string InstanceName, ContentType? ContentType), ConventionEntry> _codeDefaults;

    /// <summary>
    /// Keyed by selector row id and the content-type key normalized to its enum name. Row ids are
    /// matched case-sensitively, and a later row with the same id and key overwrites an earlier
    /// one, even under another instance.
    /// </summary>
    private readonly Dictionary<(string InstanceName, string ConventionContentTypeKey), ConventionEntry> _jsonRowExact = new();
    /// <summary>
    /// Holds "*" conventions per row id. A later duplicate overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, ConventionEntry> _jsonRowWildcard = new();
    /// <summary>
    /// Same layout as the row index but keyed by instance name, compared case-sensitively.
    /// </summary>
    private readonly Dictionary<(string InstanceName, string ConventionContentTypeKey), ConventionEntry> _jsonInstanceExact = new();
    private readonly Dictionary<string, ConventionEntry> _jsonInstanceWildcard = new();

    /// <summary>
    /// Built once per process from the instance enums and shared by every resolver.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> InstanceToGroupWildcard = BuildInstanceToGroupWildcard();

    public ConventionResolver(
        IReadOnlyDictionary<(string InstanceName, ContentType? ContentType), ConventionEntry> codeDefaults,
        TagMappingConfiguration? tagMapping,
        IReadOnlyDictionary<(ElementGroup, string, string), ResolvedMapping>? mappingIndex)
    {
        // Must be assigned before BuildJsonIndexes runs, because indexing reads the code defaults
        // to fill omitted JSON fields.
        _codeDefaults = codeDefaults;
        _mappingIndex = mappingIndex!;

        // With no tag mapping the four JSON dictionaries stay empty, so only code defaults and the
        // global fallback can match.
        if (tagMapping is not null)
            BuildJsonIndexes(tagMapping);
    }

    /// <summary>
    /// Convenience form that drops the trace label.
    /// </summary>
    public ConventionEntry Resolve(ElementPlacementGeometry element, ContentType contentType)
        => ResolveWithTrace(element, contentType).Entry;

    /// <summary>
    /// Elements using oblique elbow zones still go through the full chain first.
    /// ObliqueElbowConvention then transforms whatever entry won, including the global fallback,
    /// and the label gains a suffix, for example "JsonRowExact+ObliqueElbow".
    /// </summary>
    public ResolutionTrace ResolveWithTrace(ElementPlacementGeometry element, ContentType contentType)
    {
        var baseTrace = ResolveWithTrace(element.InstanceName, element.ElementGroup, element.FamilyName, element.TypeName, contentType);
        if (!element.UsesObliqueElbowZones)
            return baseTrace;
        return baseTrace with
        {
            Entry = ObliqueElbowConvention.Apply(baseTrace.Entry),
            Source = baseTrace.Source + "+ObliqueElbow",
        };
    }

    public ResolutionTrace ResolveWithTrace(string instanceName, ElementGroup group, string familyName, string typeName, ContentType contentType)
    {
        // JSON overrides are indexed under the enum name of the parsed contentType key, matched
        // case-insensitively. For example, a key of "text" is matched when ContentType.Text is
        // resolved.
        var ct = contentType.ToString(); // used as key for per-contentType JSON overrides

        // Row-level overrides are consulted only when a mapping index was supplied and the lookup
        // finds a selector. Otherwise resolution starts at the instance level.
        if (_mappingIndex is not null
            && MappingIndexLookup.TryResolveElementMapping(_mappingIndex, group, familyName, typeName, out var resolved))
        {
            // An exact content-type match on the row beats the row's "*" entry.
            if (_jsonRowExact.TryGetValue((resolved.SelectorId, ct), out var jsonRow))
                return new ResolutionTrace(jsonRow, "JsonRowExact");
            if (_jsonRowWildcard.TryGetValue(resolved.SelectorId, out jsonRow))
                return new ResolutionTrace(jsonRow, "JsonRowWildcard");
        }

        // Instance-level keys use the instance name exactly as passed in, with no group wildcard
        // applied.
        if (_jsonInstanceExact.TryGetValue((instanceName, ct), out var jsonInstance))
            return new ResolutionTrace(jsonInstance, "JsonInstanceExact");
        if (_jsonInstanceWildcard.TryGetValue(instanceName, out jsonInstance))
            return new ResolutionTrace(jsonInstance, "JsonInstanceWildcard");

        // Level 3: Code defaults, exact instance + exact contentType match
        if (_codeDefaults.TryGetValue((instanceName, contentType), out var entry))
            return new ResolutionTrace(entry, "CodeDefaultExactInstanceExactContent");

        // Level 4: Code defaults, group wildcard + exact contentType
        var groupName = GetGroupWildcard(instanceName);
        // A null group name means the instance appears in none of the instance enums, so both
        // group-wildcard levels are skipped.
        if (groupName is not null && _codeDefaults.TryGetValue((groupName, contentType), out entry))
            return new ResolutionTrace(entry, "CodeDefaultGroupWildcardExactContent", groupName);

        // Level 5: Code defaults, exact instance + wildcard contentType
        if (_codeDefaults.TryGetValue((instanceName, null), out entry))
            return new ResolutionTrace(entry, "CodeDefaultExactInstanceWildcardContent");

        // Level 6: Code defaults, group wildcard + wildcard contentType
        if (groupName is not null && _codeDefaults.TryGetValue((groupName, null), out entry))
            return new ResolutionTrace(entry, "CodeDefaultGroupWildcardWildcardContent", groupName);

        // Level 7: Global fallback
        return new ResolutionTrace(GlobalFallback, "GlobalFallback", groupName);
    }

    /// <summary>
    /// Null group or instance lists are treated as empty. Instance and row conventions write to
    /// separate dictionaries, so their order here does not change the result.
    /// </summary>
    private void BuildJsonIndexes(TagMappingConfiguration tagMapping)
    {
        foreach (var group in tagMapping.Groups ?? Array.Empty<GroupMapping>())
        {
            foreach (var instance in group.Instances ?? Array.Empty<InstanceMapping>())
            {
                IndexInstanceLevelConventions(instance);
                IndexRowLevelConventions(instance);
            }
        }
    }

    /// <summary>
    /// Every convention is parsed now, so a bad value in any JSON override throws here even if that
    /// override would never be resolved.
    /// </summary>
    private void IndexInstanceLevelConventions(InstanceMapping instance)
    {
        if (instance.PlacementConventions is null)
            return;

        foreach (var jsonConvention in instance.PlacementConventions)
        {
            // Omitted fields are filled from the code default that the same instance and
            // content-type key would reach at levels 3 to 6.
            var codeDefault = ResolveCodeDefaultsOnly(instance.InstanceName, jsonConvention.ContentType);
            var entry = ParseConventionEntry(jsonConvention, codeDefault);
            // A key that is not "*" is stored under its normalized enum name, so "text" and "TEXT"
            // land on the same slot and the later one wins.
            if (jsonConvention.ContentType == ConventionWildcard)
                _jsonInstanceWildcard[instance.InstanceName] = entry;
            else
                _jsonInstanceExact[(instance.InstanceName, NormalizeConventionContentTypeKey(jsonConvention.ContentType))] = entry;
        }
    }

    /// <summary>
    /// Row conventions borrow the owning instance's code defaults for omitted fields, because rows
    /// have no code defaults of their own.
    /// </summary>
    private void IndexRowLevelConventions(InstanceMapping instance)
    {
        foreach (var row in instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>())
        {
            // A row without conventions is skipped. It can still be matched at resolution time,
            // but it finds no entry and falls through to the instance level.
            if (row.PlacementConventions is null)
                continue;
            foreach (var jsonConvention in row.PlacementConventions)
            {
                var codeDefault = ResolveCodeDefaultsOnly(instance.InstanceName, jsonConvention.ContentType);
                var entry = ParseConventionEntry(jsonConvention, codeDefault);
                if (jsonConvention.ContentType == ConventionWildcard)
                    _jsonRowWildcard[row.Id] = entry;
                else
                    _jsonRowExact[(row.Id, NormalizeConventionContentTypeKey(jsonConvention.ContentType))] = entry;
            }
        }
    }

    /// <summary>
    /// Runs levels 3 to 6 of the chain for a JSON key instead of a live content type. For "*" the
    /// exact-content steps are skipped, so only the instance and group wildcard-content entries can
    /// supply defaults.
    /// </summary>
    private ConventionEntry? ResolveCodeDefaultsOnly(string instanceName, string conventionContentTypeStr)
    {
        ContentType? exactContentType = null;
        if (conventionContentTypeStr != ConventionWildcard)
        {
            // Enum.TryParse also accepts numeric strings. A key that does not parse gets no code
            // default, so its omitted fields take the built-in defaults.
            if (!Enum.TryParse<ContentType>(conventionContentTypeStr, ignoreCase: true, out var parsed))
                return null; // unknown content type key, skip defaults
            exactContentType = parsed;
        }

        // Instance + exact contentType
        if (exactContentType.HasValue &&
            _codeDefaults.TryGetValue((instanceName, exactContentType.Value), out var entry))
            return entry;

        // Example: instance X has only an (X, null) default. A JSON key "text" finds no exact
        // entry for X or its group, so the (X, null) default is returned.
        var groupName = GetGroupWildcard(instanceName);

        // Group wildcard + exact contentType
        if (groupName is not null && exactContentType.HasValue &&
            _codeDefaults.TryGetValue((groupName, exactContentType.Value), out entry))
            return entry;

        // Instance wildcard contentType
        if (_codeDefaults.TryGetValue((instanceName, null), out entry))
            return entry;

        // Group wildcard contentType
        if (groupName is not null &&
            _codeDefaults.TryGetValue((groupName, null), out entry))
            return entry;

        return null;
    }

    private static ConventionEntry ParseConventionEntry(
        PlacementConventionJson json,
        ConventionEntry? codeDefault)
    {
        // Omitted orientation/zoneOrdering/priority/bias on JSON overrides fall back to the matching
        // code default at the same scope. Zones always come from JSON. Explicit values on JSON always win.
        // When neither has the field, orientation and ordering take defaults and priority/bias stay unset.
        // flexPathAnchor must be supplied in JSON under flexPath mode.
        var zones = json.Zones
            .Select(ParseZoneReference)
            .ToList();

        // Example: orientation omitted and the code default prefers vertical, so the entry prefers
        // vertical. With no code default either, it prefers horizontal.
        var orientation = json.Orientation is null
            ? codeDefault?.Orientation ?? OrientationPreference.PreferHorizontal
            : ParseOrientationPreference(json.Orientation);
        var zoneOrdering = ResolveZoneOrderingFromJson(json, codeDefault);

        // An empty JSON map parses to null, just like an absent one, so "{}" inherits the code
        // default instead of clearing it.
        var contentTypePriority = ParseContentTypePriority(json.ContentTypePriority);
        var contentTypeBias = ParseContentTypeBias(json.ContentTypeBias);

        // Priority and bias maps replace the code default as a whole. A JSON priority naming one
        // content type drops every other key the default had.
        var resolvedPriority = contentTypePriority ?? codeDefault?.ContentTypePriority;
        var resolvedBias = contentTypeBias ?? codeDefault?.ContentTypeBias;

        return new ConventionEntry(zones, orientation)
        {
            ZoneOrdering = zoneOrdering,
            ContentTypePriority = resolvedPriority,
            ContentTypeBias = resolvedBias,
        };
    }

    private static ZoneOrderingPreference ResolveZoneOrderingFromJson(
        PlacementConventionJson json,
        ConventionEntry? codeDefault)
    {
        if (json.ZoneOrdering is not null)
            return ParseZoneOrderingPreference(json.ZoneOrdering);

        return codeDefault?.ZoneOrdering ?? ZoneOrderingPreference.DefaultDensity;
    }

    /// <summary>
    /// Only FlexPath reads flexPathAnchor. In every other mode an anchor value is ignored.
    /// </summary>
    private static ZoneOrderingPreference ParseZoneOrderingPreference(ZoneOrderingJson json)
    {
        // Parsing ignores case, and a failure lists every valid mode name in the message.
        if (!Enum.TryParse<ZoneOrderingMode>(json.Mode, ignoreCase: true, out var mode))
        {
            throw new InvalidOperationException(
                $"ConventionResolver: unknown zoneOrdering.mode '{json.Mode}'. " +
                $"Valid values: {string.Join(", ", Enum.GetNames<ZoneOrderingMode>())}.");
        }

        // The default arm handles parsed values that have no case here, such as a numeric string
        // outside the named members.
        return mode switch
        {
            ZoneOrderingMode.DefaultDensity => ZoneOrderingPreference.DefaultDensity,
            ZoneOrderingMode.ConventionOrder => ZoneOrderingPreference.ConventionOrder,
            ZoneOrderingMode.InsideFirstThenDensity => ZoneOrderingPreference.InsideFirstThenDensity,
            ZoneOrderingMode.FlexPath => ZoneOrderingPreference.FlexPath(
                ParseRequiredFlexPathAnchor(json)),
            ZoneOrderingMode.PenetrationRunAxis => ZoneOrderingPreference.PenetrationRunAxis,
            _ => throw new InvalidOperationException(
                $"ConventionResolver: unhandled zoneOrdering.mode '{mode}'. " +
                $"Add a case to {nameof(ParseZoneOrderingPreference)}."),
        };
    }

    /// <summary>
    /// An empty or whitespace-only anchor is rejected before parsing, so the error names the
    /// missing field rather than an unknown value.
    /// </summary>
    private static FlexPathAnchorPreference ParseRequiredFlexPathAnchor(ZoneOrderingJson json)
    {
        if (string.IsNullOrWhiteSpace(json.FlexPathAnchor))
        {
            throw new InvalidOperationException(
                "ConventionResolver: zoneOrdering.flexPathAnchor is required when " +
                $"zoneOrdering.mode is {nameof(ZoneOrderingMode.FlexPath)}.");
        }

        return ParseFlexPathAnchorPreference(json.FlexPathAnchor);
    }

    /// <summary>
    /// The span factor is checked before the zone type, so a bad factor is reported even when the
    /// type is also invalid. For example, 0, -1, NaN and infinity throw, while 0.5 passes.
    /// </summary>
    private static ZoneReference ParseZoneReference(ZoneReferenceJson json)
    {
        if (json.CenterSpanFactor is { } centerSpanFactor &&
            (double.IsNaN(centerSpanFactor) || double.IsInfinity(centerSpanFactor) || centerSpanFactor <= 0))
        {
            throw new InvalidOperationException(
                "ConventionResolver: centerSpanFactor for zone " +
                $"'{json.Type}' must be a finite value greater than zero.");
        }

        var type = ParseZoneTypeName(json.Type);
        var parameters = BuildZoneParams(type, json.CenterSpanFactor);

        return new ZoneReference(type, parameters);
    }

    /// <summary>
    /// Each listed zone type uses simple parameters. With no factor the shared default is used. Any
    /// zone type missing from the list throws, so a new ZoneTypeName needs an arm here before JSON
    /// can name it.
    /// </summary>
    private static ZoneParams BuildZoneParams(ZoneTypeName zoneType, double? centerSpanFactor)
    {
        return zoneType switch
        {
            ZoneTypeName.DuctInsideZone or
            ZoneTypeName.SolidInsideZone or
            ZoneTypeName.WorldAboveZone or
            ZoneTypeName.WorldBelowZone or
            ZoneTypeName.WorldLeftZone or
            ZoneTypeName.WorldRightZone or
            ZoneTypeName.WyeInsideZone or
            ZoneTypeName.TeeInsideZone or
            ZoneTypeName.CrossInsideZone or
            ZoneTypeName.WorldCornerZone or
            ZoneTypeName.ElementCornerZone or
            ZoneTypeName.AirTerminalAboveZone or
            ZoneTypeName.AirTerminalBelowZone or
            ZoneTypeName.AirTerminalLeftZone or
            ZoneTypeName.AirTerminalRightZone or
            ZoneTypeName.PenetrationAboveZone or
            ZoneTypeName.PenetrationBelowZone or
            ZoneTypeName.PenetrationLeftZone or
            ZoneTypeName.PenetrationRightZone or
            ZoneTypeName.DuctAboveZone or
            ZoneTypeName.DuctBelowZone or
            ZoneTypeName.ObliqueElbowInsideZone or
            ZoneTypeName.ObliqueElbowAboveZone or
            ZoneTypeName.ObliqueElbowBelowZone or
            ZoneTypeName.TransitionInsideZone or
            ZoneTypeName.TransitionAboveZone or
            ZoneTypeName.TransitionBelowZone or
            ZoneTypeName.TapInsideZone or
            ZoneTypeName.TapRunRightZone or
            ZoneTypeName.TapRunLeftZone or
            ZoneTypeName.EndCapZone or
            ZoneTypeName.FlexDuctSegmentZone or
            ZoneTypeName.RectangularFlexConnectorSegmentZone or
            ZoneTypeName.UnionEndZone or
            ZoneTypeName.DamperSideZone or
            ZoneTypeName.MiteredElbowInsideZone or
            ZoneTypeName.MiteredElbowOuterCornerZone or
            ZoneTypeName.MiteredElbowInnerCornerZone or
            ZoneTypeName.MiteredElbowLegZone or
            ZoneTypeName.SweepElbowInsideZone or
            ZoneTypeName.SweepElbowOuterZone or
            ZoneTypeName.SweepElbowInnerCornerZone
                => centerSpanFactor is null
                    ? SimpleZoneParams.Default
                    : new SimpleZoneParams(centerSpanFactor),
            _ => throw new InvalidOperationException(
                $"ConventionResolver: unhandled ZoneTypeName '{zoneType}'. " +
                $"Add a case to {nameof(BuildZoneParams)} for any new zone types."),
        };
    }

    /// <summary>
    /// This and the following two parsers ignore case, accept numeric strings via Enum.TryParse,
    /// and throw with the full list of valid names.
    /// </summary>
    private static ZoneTypeName ParseZoneTypeName(string value)
    {
        if (!Enum.TryParse<ZoneTypeName>(value, ignoreCase: true, out var type))
        {
            throw new InvalidOperationException(
                $"ConventionResolver: unknown zone type '{value}' in JSON convention. " +
                $"Valid values: {string.Join(", ", Enum.GetNames<ZoneTypeName>())}.");
        }
        return type;
    }

    private static OrientationPreference ParseOrientationPreference(string value)
    {
        if (!Enum.TryParse<OrientationPreference>(value, ignoreCase: true, out var orientation))
        {
            throw new InvalidOperationException(
                $"ConventionResolver: unknown orientation '{value}' in JSON convention. " +
                $"Valid values: {string.Join(", ", Enum.GetNames<OrientationPreference>())}.");
        }
        return orientation;
    }

    private static FlexPathAnchorPreference ParseFlexPathAnchorPreference(string value)
    {
        if (!Enum.TryParse<FlexPathAnchorPreference>(value, ignoreCase: true, out var preference))
        {
            throw new InvalidOperationException(
                $"ConventionResolver: unknown zoneOrdering.flexPathAnchor '{value}'. " +
                $"Valid values: {string.Join(", ", Enum.GetNames<FlexPathAnchorPreference>())}.");
        }
        return preference;
    }

    /// <summary>
    /// Null and empty both return null, which ParseConventionEntry reads as "inherit from the code
    /// default".
    /// </summary>
    private static IReadOnlyDictionary<ContentType, int>? ParseContentTypePriority(
        IReadOnlyDictionary<string, int>? json)
    {
        if (json is null || json.Count == 0)
            return null;

        var result = new Dictionary<ContentType, int>();
        // Keys that differ only in case, such as "text" and "Text", parse to the same content
        // type, and the later one in enumeration order wins.
        foreach (var (key, value) in json)
        {
            if (!Enum.TryParse<ContentType>(key, ignoreCase: true, out var ct))
                throw new InvalidOperationException(
                    $"ConventionResolver: unknown ContentType key '{key}' in contentTypePriority.");
            result[ct] = value;
        }
        return result;
    }

    /// <summary>
    /// Follows the same null or empty rule as priority. Each entry needs both a horizontal and a
    /// vertical value that parse, otherwise construction throws naming the content-type key.
    /// </summary>
    private static IReadOnlyDictionary<ContentType, PlacementBias>? ParseContentTypeBias(
        IReadOnlyDictionary<string, PlacementBiasJson>? json)
    {
        if (json is null || json.Count == 0)
            return null;

        var result = new Dictionary<ContentType, PlacementBias>();
        foreach (var (key, biasJson) in json)
        {
            if (!Enum.TryParse<ContentType>(key, ignoreCase: true, out var ct))
                throw new InvalidOperationException(
                    $"ConventionResolver: unknown ContentType key '{key}' in contentTypeBias.");

            if (!Enum.TryParse<HorizontalPlacementBias>(biasJson.Horizontal, ignoreCase: true, out var ph))
                throw new InvalidOperationException(
                    $"ConventionResolver: unknown horizontal bias '{biasJson.Horizontal}' for {key}.");

            if (!Enum.TryParse<VerticalPlacementBias>(biasJson.Vertical, ignoreCase: true, out var pv))
                throw new InvalidOperationException(
                    $"ConventionResolver: unknown vertical bias '{biasJson.Vertical}' for {key}.");

            result[ct] = new PlacementBias(ph, pv);
        }
        return result;
    }

    /// <summary>
    /// Returns a wildcard key such as "Duct.*", or null for names in none of the instance enums.
    /// </summary>
    private static string? GetGroupWildcard(string instanceName) =>
        InstanceToGroupWildcard.TryGetValue(instanceName, out var wildcard) ? wildcard : null;

    /// <summary>
    /// A key that does not parse is kept as written. "*" never reaches here because callers branch
    /// on it first.
    /// </summary>
    private static string NormalizeConventionContentTypeKey(string key) =>
        Enum.TryParse<ContentType>(key, ignoreCase: true, out var parsed) ? parsed.ToString() : key;

    /// <summary>
    /// Matching is ordinal and case-sensitive. Later assignments overwrite earlier ones, so a
    /// member name shared by two enums maps to the group assigned later. A member named "General"
    /// in DuctFittingInstance or DuctAccessoryInstance would replace the GenericModel entry.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildInstanceToGroupWildcard()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var v in Enum.GetValues<DuctInstance>())       map[v.ToString()] = "Duct.*";
        foreach (var v in Enum.GetValues<FlexDuctInstance>())   map[v.ToString()] = "FlexDuct.*";
        foreach (var v in Enum.GetValues<MechanicalEquipmentInstance>()) map[v.ToString()] = "MechanicalEquipment.*";
        map["General"] = "GenericModel.*";
        foreach (var v in Enum.GetValues<DuctFittingInstance>())   map[v.ToString()] = "DuctFitting.*";
        foreach (var v in Enum.GetValues<DuctAccessoryInstance>()) map[v.ToString()] = "DuctAccessory.*";
        return map;
    }

    /// <summary>
    /// Source is the matched level's label. GroupWildcardKey is set only by the group-wildcard
    /// levels and the global fallback, and can still be null there.
    /// </summary>
    public readonly record struct ResolutionTrace(
        ConventionEntry Entry,
        string Source,
        string? GroupWildcardKey = null);
}
