/*
 * Builds the three padding profiles used for collision checks from placement settings and picks
 * the padding for one spatial entry. Strict takes every configured padding, the second profile
 * zeroes only model-geometry padding, and the third zeroes all three. ResolvePadding chooses by
 * entry kind. Leaders get zero, tags get same-host or foreign tag padding depending on whether
 * their key matches the host's, and any other kind gets model-geometry padding.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

internal static class EntryCollisionRules
{
    internal static CollisionPaddingProfile BuildStrictProfile(GlobalPlacementSettings settings)
    {
        return new CollisionPaddingProfile(
            CollisionPaddingMode.Strict,
            settings.ModelGeometryPaddingMm,
            settings.IntraTagPaddingMm,
            settings.InterTagPaddingMm);
    }

    internal static CollisionPaddingProfile BuildZeroModelGeometryProfile(GlobalPlacementSettings settings)
    {
        return new CollisionPaddingProfile(
            CollisionPaddingMode.ZeroModelGeometry,
            0.0,
            settings.IntraTagPaddingMm,
            settings.InterTagPaddingMm);
    }

    internal static CollisionPaddingProfile BuildZeroModelAndTagProfile(GlobalPlacementSettings settings)
    {
        return new CollisionPaddingProfile(
            CollisionPaddingMode.ZeroModelAndTag,
            0.0,
            0.0,
            0.0);
    }

    /// <summary>
    /// True only when own-body overlap is allowed and the entry is the host's own body. Other
    /// entries of the host, such as its tags, are still checked.
    /// </summary>
    internal static bool ShouldSkipForHost(ElementKey hostElementId, bool allowOwnBodyOverlap, SpatialEntry entry)
    {
        return allowOwnBodyOverlap &&
               entry.ElementId == hostElementId &&
               entry.Kind == SpatialEntryKind.HostBody;
    }

    internal static double ResolveModelGeometryPadding(CollisionPaddingProfile profile)
    {
        return profile.ModelGeometryPaddingMm;
    }

    internal static double ResolveSameHostTagPadding(CollisionPaddingProfile profile)
    {
        return profile.SameHostTagPaddingMm;
    }

    internal static double ResolveForeignTagPadding(CollisionPaddingProfile profile)
    {
        return profile.ForeignTagPaddingMm;
    }

    /// <summary>
    /// Example: a leader entry gets 0 under any profile, while a non-tag entry of the host itself
    /// still gets model-geometry padding, not tag padding.
    /// </summary>
    internal static double ResolvePadding(ElementKey hostElementId, SpatialEntry entry, CollisionPaddingProfile profile)
    {
        if (entry.Kind == SpatialEntryKind.Leader)
        {
            return 0.0;
        }

        if (entry.Kind != SpatialEntryKind.Tag)
        {
            return ResolveModelGeometryPadding(profile);
        }

        return entry.ElementId == hostElementId
            ? ResolveSameHostTagPadding(profile)
            : ResolveForeignTagPadding(profile);
    }
}
