/*
 * Declares the contracts the placement code depends on: composing occupied rectangles for a host
 * layout request, building cardinal zones from a host's geometry, axis frame, point and occupied
 * rectangles, reporting why an interior band is skipped, scoring side runs and building run
 * hypotheses.
 */
using System.Collections.Generic;
using Galvoto.Compute.Placement.Hosts;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

public interface IHostOccupancyComposer
{
    void Append(HostLayoutRequest request, List<OccupiedRectSnapshot> occupiedRects);

    /// <summary>
    /// Same as the overload above, but also receives a list of plan element ids next to the
    /// rectangle list.
    /// </summary>
    void Append(
        HostLayoutRequest request,
        List<int> occupiedRectPlanElementIds,
        List<OccupiedRectSnapshot> occupiedRects);
}

/// <summary>
/// Adds no members, so brace-zone and exterior-band builders share the ICardinalZoneBuilder
/// signature and differ only as separate types.
/// </summary>
public interface IBraceZoneBuilder : ICardinalZoneBuilder
{
}

public interface IExteriorBandBuilder : ICardinalZoneBuilder
{
}

public interface ICardinalZoneBuilder
{
    IReadOnlyList<OccupiedZoneSnapshot> Build(
        HostLayoutRequest request,
        ElementPlacementGeometry hostGeometry,
        PlacementAxisFrame frame,
        PlacementPoint hostPoint,
        IReadOnlyList<OccupiedRectSnapshot> occupiedRects);
}

public interface IZoneMath
{
    string? TryGetInteriorBandSkipReason(
        PlacementAxisFrame frame,
        ElementPlacementGeometry hostGeometry,
        double hostOffsetMm);
}

public interface ISideRunScoringMath
{
    SideRunScore ScoreSideRun(
        HostLayoutRequest request,
        RunHypothesis hypothesis);
}

public interface IHypothesisBuilder
{
    IReadOnlyList<RunHypothesis> BuildHypotheses(
        HostLayoutRequest request,
        PlacementAxisFrame frame,
        bool preferCorners);
}
