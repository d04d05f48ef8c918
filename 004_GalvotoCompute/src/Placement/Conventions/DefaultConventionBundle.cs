using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Zones;
using ContentType = Galvoto.Compute.Configuration.ContentType;

namespace Galvoto.Compute.Placement.Conventions;

/// <summary>
/// Built-in playbook entries covering every <see cref="ElementGroup"/> bundled
/// today. Bundles the conventional HVAC defaults — air terminals, MechanicalEquipment,
/// duct / flex duct / duct fittings / duct accessories, pipe accessories — into a
/// ready-to-feed dictionary so callers can populate a
/// <see cref="DefaultConventionPlaybook"/> in one line:
/// <code>
/// var playbook = new DefaultConventionPlaybook(DefaultConventionBundle.Build());
/// </code>
/// Most entries use the same convention for every content type within a group;
/// flex ducts and duct fittings override a few content types explicitly.
/// Consumers who want per-content-type overrides should construct their own
/// dictionary (use this bundle as a starting point) and feed the combined result
/// into a <see cref="DefaultConventionPlaybook"/>.
/// </summary>
public static class DefaultConventionBundle
{
    /// <summary>Wildcard for every duct element regardless of FamilyName.</summary>
    public const string DuctWildcard = "Duct.*";

    /// <summary>Wildcard for every flex duct element regardless of FamilyName.</summary>
    public const string FlexDuctWildcard = "FlexDuct.*";

    /// <summary>Wildcard for every mechanical equipment element regardless of FamilyName.</summary>
    public const string MechanicalEquipmentWildcard = "MechanicalEquipment.*";

    /// <summary>Wildcard for every generic model element regardless of FamilyName.</summary>
    public const string GenericModelWildcard = "GenericModel.*";

    /// <summary>Wildcard for every duct fitting element regardless of sub-family.</summary>
    public const string DuctFittingWildcard = "DuctFitting.*";

    /// <summary>Wildcard for every duct accessory element regardless of FamilyName.</summary>
    public const string DuctAccessoryWildcard = "DuctAccessory.*";

    /// <summary>Instance name key for tundish family instances.</summary>
    public const string MechEquipTundishKey = "Tundish";

    /// <summary>Instance name key for wall penetration family instances.</summary>
    public const string MechEquipWallPenetrationKey = "WallPenetration";

    /// <summary>
    /// Construct the full default bundle. Callers that need to override a single
    /// (instance, content type) pair should seed their own dictionary with the
    /// entries they want and merge it onto the bundle before constructing the
    /// playbook.
    /// </summary>
    public static IReadOnlyDictionary<(string InstanceNameOrGroupWildcard, ContentType? ContentType), ConventionEntry> Build()
    {
        // Keys are (instance name or group wildcard, content type). A null content type is the
        // fallback entry for that name.
        var entries = new Dictionary<(string, ContentType?), ConventionEntry>();

        // Every registration uses the dictionary indexer, so a later write to the same (name,
        // content type) key replaces an earlier one without error. Keep per-content-type overrides
        // after the broad registration they refine, and watch for instance names that appear in
        // more than one of these methods.
        AddAirTerminalEntries(entries);
        AddMechanicalEquipmentEntries(entries);
        AddGenericModelEntries(entries);
        AddFlexDuctEntries(entries);
        AddRigidDuctEntries(entries);
        AddDuctFittingEntries(entries);
        AddPipeAccessoryEntries(entries);
        AddFallbackEntries(entries);

        return entries;
    }

    private static void AddAirTerminalEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        // Air terminals try the four sides of the terminal, then the element corner.
        var convention = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.AirTerminalAboveZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.AirTerminalRightZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.AirTerminalLeftZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.AirTerminalBelowZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.ElementCornerZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlignedWithElementPrimaryAxis);

        // One convention value serves all three air terminal names and every content type.
        RegisterCodeDefaultsForAllContentTypes(entries, "Diffuser", convention);
        RegisterCodeDefaultsForAllContentTypes(entries, "Grille", convention);
        RegisterCodeDefaultsForAllContentTypes(entries, "LinearSlotDiffuser", convention);
    }

    private static void AddMechanicalEquipmentEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        // Mechanical equipment labels try the solid's inside first, then the
        // world-aligned zones around the element.
        var convention = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.SolidInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldAboveZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldRightZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldLeftZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldBelowZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldCornerZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlwaysHorizontal);

        RegisterCodeDefaultsForAllContentTypes(entries, MechanicalEquipmentWildcard, convention);

        // Tundish uses the same world zones without the inside zone, in
        // above-right-left-below-corner order.
        var tundishConvention = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.WorldAboveZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldRightZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldLeftZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldBelowZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldCornerZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlwaysHorizontal);

        // Instance-name key, registered alongside the MechanicalEquipment wildcard rather than
        // replacing it.
        RegisterCodeDefaultsForAllContentTypes(entries, MechEquipTundishKey, tundishConvention);

        // Wall penetration labels use the dedicated penetration zones, ordered
        // along the penetration run axis.
        var penetrationConvention = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.PenetrationAboveZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.PenetrationRightZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.PenetrationLeftZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.PenetrationBelowZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.ElementCornerZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlignedWithElementPrimaryAxis)
        {
            // This is the only convention in this bundle that uses PenetrationRunAxis ordering.
            ZoneOrdering = ZoneOrderingPreference.PenetrationRunAxis,
        };

        RegisterCodeDefaultsForAllContentTypes(entries, MechEquipWallPenetrationKey, penetrationConvention);
    }

    private static void AddGenericModelEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        // Same pattern as MechanicalEquipment: inside zone first, then world zones.
        var convention = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.SolidInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldAboveZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldRightZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldLeftZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldBelowZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldCornerZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlwaysHorizontal);

        RegisterCodeDefaultsForAllContentTypes(entries, GenericModelWildcard, convention);
    }

    private static void AddFlexDuctEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        // Flex ducts place labels on the flex duct segment zones. The wildcard
        // entry covers every content type plus the null-ContentType fallback.
        var flexDuctZoneRef = new ZoneReference(ZoneTypeName.FlexDuctSegmentZone, SimpleZoneParams.Default);

        // Per-anchor convention factory — only the anchor preference differs
        // across the entries below.
        ConventionEntry FlexWithAnchor(FlexPathAnchorPreference anchor) => new(
            Zones: new[] { flexDuctZoneRef },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.FlexPath(anchor) };

        // No ZoneOrdering is set, so the wildcard and null keys keep ConventionEntry's default
        // ordering, unlike the anchored overrides.
        var flexFallback = new ConventionEntry(
            Zones: new[] { flexDuctZoneRef },
            Orientation: OrientationPreference.Custom);
        // This writes every content type key, Size, Length and SystemAbbreviation included, so it
        // has to run before the overrides below. Moved after them, it would overwrite them with
        // the unanchored fallback.
        RegisterCodeDefaultsForAllContentTypes(entries, FlexDuctWildcard, flexFallback);

        // Per-content-type overrides anchored near the air terminal end.
        // Everything else falls back to the wildcard.
        entries[(FlexDuctWildcard, ContentType.Size)] = FlexWithAnchor(FlexPathAnchorPreference.NearAirTerminalEnd);

        // Length and SystemAbbreviation share one convention anchored at the
        // air terminal end.
        var conventionWithAnchor = FlexWithAnchor(FlexPathAnchorPreference.NearAirTerminalEnd);
        // Length and SystemAbbreviation share one instance while Size gets its own. All three
        // carry the same anchor, so their settings are identical.
        entries[(FlexDuctWildcard, ContentType.SystemAbbreviation)] = conventionWithAnchor;
        entries[(FlexDuctWildcard, ContentType.Length)] = conventionWithAnchor;
    }

    private static void AddRigidDuctEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        RegisterCodeDefaultsForAllContentTypes(entries, DuctWildcard, RigidDuctConvention);
    }

    /// <summary>
    /// Shared by every rigid duct key. It is declared below the methods, but a static field is
    /// initialized before it is first read, so BuildRigidDuctContentTypeBias has already run when
    /// AddRigidDuctEntries uses it.
    /// </summary>
    private static readonly ConventionEntry RigidDuctConvention = new(
        Zones: new[]
        {
            new ZoneReference(ZoneTypeName.DuctInsideZone, SimpleZoneParams.Default),
            new ZoneReference(ZoneTypeName.DuctAboveZone, SimpleZoneParams.Default),
            new ZoneReference(ZoneTypeName.DuctBelowZone, SimpleZoneParams.Default),
        },
        Orientation: OrientationPreference.AlignedWithElementPrimaryAxis)
    {
        // Elevation, LiningThickness and InsulationThickness share priority 3, so this map alone
        // does not rank them against each other. Content types not listed, such as TopExtension,
        // carry no priority here.
        ZoneOrdering = ZoneOrderingPreference.InsideFirstThenDensity,
        ContentTypePriority = new Dictionary<ContentType, int>
        {
            [ContentType.Size] = 0,
            [ContentType.Length] = 1,
            [ContentType.Number] = 2,
            [ContentType.Elevation] = 3,
            [ContentType.LiningThickness] = 3,
            [ContentType.InsulationThickness] = 3,
            [ContentType.SystemAbbreviation] = 4,
        },
        ContentTypeBias = BuildRigidDuctContentTypeBias(),
    };

    /// <summary>
    /// Puts Size and Length on opposite corners: Size left-top, Length right-bottom, every other
    /// content type left-bottom.
    /// </summary>
    private static IReadOnlyDictionary<ContentType, PlacementBias> BuildRigidDuctContentTypeBias()
    {
        var defaultBias = new PlacementBias(HorizontalPlacementBias.Left, VerticalPlacementBias.Bottom);
        var bias = new Dictionary<ContentType, PlacementBias>();

        // Every enum value gets an entry, so the map is complete, and a new content type gets
        // Left/Bottom without editing the switch. The named arms that return defaultBias give the
        // same result as the discard arm.
        foreach (var contentType in EnumHelper.GetValues<ContentType>())
        {
            bias[contentType] = contentType switch
            {
                ContentType.Size => new PlacementBias(HorizontalPlacementBias.Left, VerticalPlacementBias.Top),
                ContentType.Number => defaultBias,
                ContentType.Length => new PlacementBias(HorizontalPlacementBias.Right, VerticalPlacementBias.Bottom),
                ContentType.InsulationThickness => defaultBias,
                ContentType.LiningThickness => defaultBias,
                ContentType.SystemAbbreviation => defaultBias,
                _ => defaultBias,
            };
        }

        return bias;
    }

    private static void AddDuctFittingEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        // Sweep elbow — label goes inside the arc first, then the outer zone,
        // then the inner corner.
        var elbow = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.SweepElbowInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.SweepElbowOuterZone, new SimpleZoneParams(CenterSpanFactor: 1.0)),
                new ZoneReference(ZoneTypeName.SweepElbowInnerCornerZone, new SimpleZoneParams(CenterSpanFactor: 1.0)),
            },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.ConventionOrder };

        // Extension on outer zone — full outer zone, no covering label.
        var outerConvention = new ConventionEntry(
            Zones: new[] { new ZoneReference(ZoneTypeName.SweepElbowOuterZone, new SimpleZoneParams(CenterSpanFactor: 1.0)) },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.ConventionOrder };

        // Bottom extension: same full-width outer-zone placement as the top extension.
        var sweepExtensionConvention = new ConventionEntry(
            Zones: new[] { new ZoneReference(ZoneTypeName.SweepElbowOuterZone, new SimpleZoneParams(CenterSpanFactor: 1.0)) },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.ConventionOrder };

        // Transition — reducer/increaser. Inside zone first, then above and below.
        var transition = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.TransitionInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.TransitionAboveZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.TransitionBelowZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlignedWithElementPrimaryAxis)
        { ZoneOrdering = ZoneOrderingPreference.ConventionOrder };

        // End cap — single end cap zone, aligned with the element's secondary axis.
        var endCap = new ConventionEntry(
            Zones: new[] { new ZoneReference(ZoneTypeName.EndCapZone, SimpleZoneParams.Default) },
            Orientation: OrientationPreference.AlignedWithElementSecondaryAxis)
        { ZoneOrdering = ZoneOrderingPreference.ConventionOrder };

        // Union end — horizontal label at the union end face.
        var union = new ConventionEntry(
            Zones: new[] { new ZoneReference(ZoneTypeName.UnionEndZone, SimpleZoneParams.Default) },
            Orientation: OrientationPreference.AlwaysHorizontal)
        { ZoneOrdering = ZoneOrderingPreference.ConventionOrder };

        // Tap — branch off the main duct.
        var tap = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.TapInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.TapRunRightZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.TapRunLeftZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlignedWithElementPrimaryAxis)
        {
            // Only Length is given a priority for taps; other content types are left out of this
            // map.
            ZoneOrdering = ZoneOrderingPreference.ConventionOrder,
            // Length gets priority 0 for tap labels.
            ContentTypePriority = new Dictionary<ContentType, int> { [ContentType.Length] = 0 },
        };

        // World-plane fallback: labels go above / right / left / below the
        // element's bbox, with zones sized by a 0.8 width factor.
        var worldFallbackZoneParams = new SimpleZoneParams(CenterSpanFactor: 0.8);
        // This is also what the fitting wildcard and the discard arm of the switch below register.
        // It sets no ZoneOrdering, unlike the other fitting conventions. Its 0.8 factor is reused
        // by the world zones of wye, tee and cross.
        var worldFallback = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.WorldAboveZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldRightZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldLeftZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldBelowZone, worldFallbackZoneParams),
            },
            Orientation: OrientationPreference.Custom);

        // Wye — inside zone first, then the world-plane fallback zones.
        var wye = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.WyeInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldAboveZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldRightZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldLeftZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldBelowZone, worldFallbackZoneParams),
            },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.InsideFirstThenDensity };

        // Tee — inside zone first, then the world-plane fallback zones.
        var tee = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.TeeInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldAboveZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldRightZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldLeftZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldBelowZone, worldFallbackZoneParams),
            },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.InsideFirstThenDensity };

        // Cross — inside zone first, then the world-plane fallback zones.
        var cross = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.CrossInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.WorldAboveZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldRightZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldLeftZone, worldFallbackZoneParams),
                new ZoneReference(ZoneTypeName.WorldBelowZone, worldFallbackZoneParams),
            },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.InsideFirstThenDensity };

        // Mitered elbow — angled joint between two duct legs.
        var miteredElbow = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.MiteredElbowInsideZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.MiteredElbowLegZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.MiteredElbowOuterCornerZone, new SimpleZoneParams(CenterSpanFactor: 1.0)),
                new ZoneReference(ZoneTypeName.MiteredElbowInnerCornerZone, new SimpleZoneParams(CenterSpanFactor: 1.0)),
            },
            Orientation: OrientationPreference.Custom)
        { ZoneOrdering = ZoneOrderingPreference.ConventionOrder };

        // Single element-wide wildcard for every fitting, then override the
        // per-behavior shapes from the registry.
        RegisterCodeDefaultsForAllContentTypes(entries, DuctFittingWildcard, worldFallback);

        // Each registry definition gets its own instance-name key on top of the wildcard. A
        // behavior with no arm here falls to worldFallback, which is also what the wildcard gives,
        // so such fittings end up with the same placement either way.
        foreach (var behavior in InstanceBehaviorRegistry.GetDefinitions(ElementGroup.DuctFitting))
        {
            var conv = behavior.ConventionBehavior switch
            {
                InstanceConventionBehavior.DuctFittingElbowRadius   => elbow,
                InstanceConventionBehavior.DuctFittingElbowMitered  => miteredElbow,
                InstanceConventionBehavior.DuctFittingTransition    => transition,
                InstanceConventionBehavior.DuctFittingEndCap        => endCap,
                InstanceConventionBehavior.DuctFittingUnion         => union,
                InstanceConventionBehavior.DuctFittingWorldFallback => worldFallback,
                InstanceConventionBehavior.DuctFittingWye           => wye,
                InstanceConventionBehavior.DuctFittingTee           => tee,
                InstanceConventionBehavior.DuctFittingCross         => cross,
                _                                                   => worldFallback,
            };
            // Two definitions sharing an InstanceName leave only the last one's convention.
            RegisterCodeDefaultsForAllContentTypes(entries, behavior.InstanceName, conv);
        }

        // Extension-end content types on elbow variants get outer-zone convention.
        foreach (var behavior in InstanceBehaviorRegistry.GetDefinitions(ElementGroup.DuctFitting)
                     .Where(d => d.ConventionBehavior == InstanceConventionBehavior.DuctFittingElbowRadius))
        {
            // These two keys were already written with the elbow convention by the loop above.
            // Assigning them afterwards is what makes the outer-zone conventions win, so this loop
            // must stay after it.
            entries[(behavior.InstanceName, ContentType.TopExtension)] = outerConvention;
            entries[(behavior.InstanceName, ContentType.BottomExtension)] = sweepExtensionConvention;
        }
        // For fabrication fittings only radius and mitered elbows get instance entries; every
        // other fabrication behavior is skipped here.
        foreach (var behavior in InstanceBehaviorRegistry.GetDefinitions(ElementGroup.FabricationDuctFitting))
        {
            if (behavior.ConventionBehavior == InstanceConventionBehavior.DuctFittingElbowRadius)
                RegisterCodeDefaultsForAllContentTypes(entries, behavior.InstanceName, elbow);
            else if (behavior.ConventionBehavior == InstanceConventionBehavior.DuctFittingElbowMitered)
                RegisterCodeDefaultsForAllContentTypes(entries, behavior.InstanceName, miteredElbow);
        }
        foreach (var behavior in InstanceBehaviorRegistry.GetDefinitions(ElementGroup.FabricationDuctFitting)
                     .Where(d => d.ConventionBehavior == InstanceConventionBehavior.DuctFittingElbowRadius))
        {
            // Same ordering rule as the DuctFitting elbows: the registration just above wrote the
            // elbow convention to these keys first.
            entries[(behavior.InstanceName, ContentType.TopExtension)] = outerConvention;
            entries[(behavior.InstanceName, ContentType.BottomExtension)] = sweepExtensionConvention;
        }

        // Tap fittings.
        RegisterCodeDefaultsForAllContentTypes(entries, "Tap", tap);
    }

    private static void AddPipeAccessoryEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        // Valve labels go above or below the accessory.
        var valve = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.PipeAccessoryAboveZone, SimpleZoneParams.Default),
                new ZoneReference(ZoneTypeName.PipeAccessoryBelowZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.PreferHorizontal);

        // PreferHorizontal is used only by valves in this bundle.
        RegisterCodeDefaultsForAllContentTypes(entries, "Valve", valve);
    }

    private static void AddFallbackEntries(Dictionary<(string, ContentType?), ConventionEntry> entries)
    {
        // Duct accessories use the world zones around the element with a
        // 1.5 width factor.
        var ductAccessoryZoneParams = new SimpleZoneParams(CenterSpanFactor: 1.5);
        // 1.5 is the largest width factor in this file; the fitting world zones use 0.8.
        var ductAccessory = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.WorldAboveZone, ductAccessoryZoneParams),
                new ZoneReference(ZoneTypeName.WorldRightZone, ductAccessoryZoneParams),
                new ZoneReference(ZoneTypeName.WorldLeftZone, ductAccessoryZoneParams),
                new ZoneReference(ZoneTypeName.WorldBelowZone, ductAccessoryZoneParams),
            },
            Orientation: OrientationPreference.Custom);

        RegisterCodeDefaultsForAllContentTypes(entries, DuctAccessoryWildcard, ductAccessory);

        // Rectangular flex connector — label sits on the connector's segment zone.
        var flexConnector = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.RectangularFlexConnectorSegmentZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlwaysHorizontal);

        RegisterCodeDefaultsForAllContentTypes(entries, "FlexConnector", flexConnector);

        // Damper — label sits in the damper side zone.
        var damper = new ConventionEntry(
            Zones: new[]
            {
                new ZoneReference(ZoneTypeName.DamperSideZone, SimpleZoneParams.Default),
            },
            Orientation: OrientationPreference.AlwaysHorizontal);

        RegisterCodeDefaultsForAllContentTypes(entries, "Damper", damper);
    }

    /// <summary>
    /// Register a convention under BOTH the explicit List&lt;ContentType&gt; (one entry per
    /// known content type) AND a null-ContentType fallback. The lookup mechanism
    /// allows the explicit List vs null-fallback distinction to exist as an
    /// escape hatch for per-content-type overrides.
    /// </summary>
    private static void RegisterCodeDefaultsForAllContentTypes(
        Dictionary<(string, ContentType?), ConventionEntry> entries,
        string instanceNameOrGroupWildcard,
        ConventionEntry convention)
    {
        // Iterates every value of the enum, so a content type added later gets this convention
        // automatically. Any override for a single content type must still be written after this
        // call.
        foreach (var contentType in EnumHelper.GetValues<ContentType>())
        {
            // Registering the same name twice replaces the earlier convention for every content
            // type rather than throwing.
            entries[(instanceNameOrGroupWildcard, contentType)] = convention;
        }

        // Null-ContentType fallback covers element kinds that don't declare a
        // content type property.
        entries[(instanceNameOrGroupWildcard, null)] = convention;
    }
}
