using System;
using System.Collections.Generic;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement.Conventions;

/// <summary>
/// Static convention for <see cref="FittingTypeName.ObliqueElbow"/>.
/// </summary>
public static class ObliqueElbowConvention
{
    /// <summary>
    /// One shared list backs every entry Apply returns; ConventionOrder makes its order the
    /// ranking.
    /// </summary>
    private static readonly IReadOnlyList<ZoneReference> Zones =
    [
        // Order encodes the zone priority: inside, then above, then below.
        new ZoneReference(ZoneTypeName.ObliqueElbowInsideZone, SimpleZoneParams.Default),
        new ZoneReference(ZoneTypeName.ObliqueElbowAboveZone, SimpleZoneParams.Default),
        new ZoneReference(ZoneTypeName.ObliqueElbowBelowZone, SimpleZoneParams.Default)
    ];

    /// <summary>Applies oblique elbow zone rules to a copy of <paramref name="source"/>.</summary>
    public static ConventionEntry Apply(ConventionEntry source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        // Only Zones, Orientation and ZoneOrdering are replaced; every other member of source
        // carries over unchanged.
        return source with
        {
            Zones = Zones,
            Orientation = OrientationPreference.AlignedWithElementPrimaryAxis,
            ZoneOrdering = ZoneOrderingPreference.ConventionOrder
        };
    }
}
