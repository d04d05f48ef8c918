/*
 * Two internal outside-zone services: one checks the corridor between a host center and a tag
 * center, and one resolves a zone's center span from a factor.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

internal interface IOutsideZoneCorridorChecker
{
    OutsideZoneCorridorCheckResult Check(Point2D hostCenter, Point2D tagCenter, ElementPlacementGeometry host, bool excuseBodiesTouchingHost);
}

internal interface IOutsideZoneCenterSpanResolver
{
    OutsideZoneCenterSpan Resolve(IZone zone, ElementPlacementGeometry hostGeometry, double centerSpanFactor);
}
