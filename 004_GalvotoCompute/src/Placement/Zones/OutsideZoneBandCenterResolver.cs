using System.Collections.Generic;

namespace Galvoto.Compute.Placement.Zones;

public static class OutsideZoneBandCenterResolver
{
    private const int OutsideBandCountDefault = 8;

    public static int ResolveBandCount(IZone zone)
    {
        // An override on the zone replaces the default of eight bands.
        return zone is IOutsideBandCountOverride bandCountOverride
            ? bandCountOverride.OutsideBandCount
            : OutsideBandCountDefault;
    }

    public static IReadOnlyList<double> Build(IZone zone, double tagExtentInD, double outsideHostOffsetMm)
    {
        int bandCount = ResolveBandCount(zone);

        // Corner zones carry their own sequence start, while other zones start half a tag
        // past their D_min, but no closer than the host offset plus half a tag.
        double firstCenterD;
        if (zone is CornerZoneBase cornerZone)
        {
            firstCenterD = cornerZone.FirstCenterD;
        }
        else
        {
            double computedFirstCenter = zone.D_min + (tagExtentInD / 2d);
            firstCenterD = System.Math.Max(outsideHostOffsetMm + tagExtentInD / 2d, computedFirstCenter);
        }

        var centers = new List<double>(bandCount);
        for (int index = 0; index < bandCount; index++)
        {
            // Centres are spaced a fixed 50 mm apart. For D_min 200, tag extent 100 and host
            // offset 300, the first centre is max(350, 250) = 350, giving 350, 400, … 700.
            double center = firstCenterD + index * 50d;
            centers.Add(center);
        }

        return centers;
    }
}
