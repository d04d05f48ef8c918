using System.Collections.Generic;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Confines the zero-padding retry to the DuctInside family
/// (Duct / Tap / Transition). All other zone types get the strict
/// profile only.
/// </summary>
internal static class InsidePaddingFallback {
    private static readonly HashSet<ZoneTypeName> RelaxedZoneTypes = [
        ZoneTypeName.DuctInsideZone,
        ZoneTypeName.TapInsideZone,
        ZoneTypeName.TransitionInsideZone,
    ];

    internal static bool AllowsRelaxedRetry(ZoneTypeName zoneType)
        => RelaxedZoneTypes.Contains(zoneType);

    internal static IReadOnlyList<CollisionPaddingProfile> ResolveProfiles(
        IZone zone,
        GlobalPlacementSettings settings) {
        var strict = EntryCollisionRules.BuildStrictProfile(settings);
        // Other zone types get exactly one profile, so the returned list is never empty.
        if (!AllowsRelaxedRetry(zone.TypeName)) {
            return [strict];
        }

        // Order runs strict first, then zero model-geometry padding, then zero model and tag
        // padding.
        return [
            strict,
            EntryCollisionRules.BuildZeroModelGeometryProfile(settings),
            EntryCollisionRules.BuildZeroModelAndTagProfile(settings),
        ];
    }
}
