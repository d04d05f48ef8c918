/*
 * Finds MEP elements that duplicate one another in a plan view and takes the duplicates out of the
 * tagged lists. Find turns the ducts, pipes, flex ducts, fittings, accessories, terminals,
 * equipment and generic models in the raw data into comparable shapes. It buckets the shapes it
 * keeps by plan grid cell and pairs each later shape with the first matching kept one. Remove then
 * uses the Hidden keys of those pairs to rewrite the lists on the same RawPipelineData, so it must
 * be given what Find returned for that data. Runs, terminals and generic models are dropped, while
 * fittings, accessories and equipment move into the topology bridge lists.
 */
namespace Galvoto.Compute.Pipeline;

using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

/// <summary>One element found lying on top of another of the same kind, family, type,
/// system, mark and size. Hidden is the element that is taken out of the tagged lists.</summary>
public sealed record StackedCopy(ElementKey Kept, ElementKey Hidden, ElementGroup Group);

/// <summary>Finds the copies in a floor or ceiling plan.
///
/// They are told apart by geometry alone. Elements are walked in order of how far
/// their height lies from the cut plane, then by link and element id, and each one is
/// compared with the elements already kept in its own plan cell and the eight around it.
/// Points are compared in plan within ToleranceMm; in height the two may differ only by
/// one common lift. Runs may match in either direction, and connectors must match as a
/// set.</summary>
public static class StackedCopies
{
    /// <summary>
    /// Serves as the plan tolerance for points, the height tolerance for the lift, the tolerance
    /// for each size value and the edge length of the grid cells used to find candidates.
    /// </summary>
    public const double ToleranceMm = 1d;
    /// <summary>
    /// Applies only to the X and Y parts of orientation axes; their Z is never compared.
    /// </summary>
    private const double FacingTolerance = 0.001;

    /// <summary>
    /// Returns an empty list for any view that is not a floor or ceiling plan, or that has no cut
    /// plane elevation. Otherwise it returns one entry per hidden element, in the order the
    /// elements were visited.
    /// </summary>
    public static IReadOnlyList<StackedCopy> Find(RawPipelineData raw)
    {
        if (raw.ViewContext.ViewType is not ("FloorPlan" or "CeilingPlan"))
        {
            return [];
        }

        if (raw.ViewContext.CutPlaneElevation is not { } cut)
        {
            return [];
        }

        var stacked = new List<StackedCopy>();
        // Holds only shapes that matched nothing, keyed by plan cell, so a hidden copy never
        // becomes the twin of a later one.
        var kept = new Dictionary<(long, long), List<Shape>>();
        // Sorting by distance from the cut plane means the element nearest the cut is the one
        // kept. Equal distances are broken by link id, then element id. Example: with the cut at
        // 1200, a copy at 1150 is visited before one at 1300 and is kept.
        var ordered = Shapes(raw)
            .OrderBy(shape => Math.Abs(shape.Elevation - cut))
            .ThenBy(shape => shape.Key.LinkInstanceId)
            .ThenBy(shape => shape.Key.ElementId);

        foreach (var shape in ordered)
        {
            var cell = Cell(shape.Anchor);
            // Shapes that match have anchors within ToleranceMm of each other in X and Y, so their
            // cells differ by at most one in each direction, and the 3x3 block around this cell
            // holds every candidate. The first kept shape that matches is taken.
            var twin = Neighbours(cell)
                .SelectMany(key => kept.GetValueOrDefault(key) ?? new List<Shape>())
                .FirstOrDefault(shape.Matches);

            if (twin is not null)
            {
                // The entry already kept is recorded as Kept, and the current shape as Hidden.
                // That entry stays in kept, so any further copy is paired with it again.
                stacked.Add(new StackedCopy(twin.Key, shape.Key, shape.Group));
            }
            else
            {
                // A shape with no twin starts or joins the bucket for its own cell.
                if (!kept.TryGetValue(cell, out var list))
                {
                    kept[cell] = list = new List<Shape>();
                }

                list.Add(shape);
            }
        }

        return stacked;
    }

    public static void Remove(RawPipelineData raw, IReadOnlyList<StackedCopy> stacked)
    {
        if (stacked.Count == 0)
        {
            return;
        }

        // Only Hidden keys are collected; Kept elements stay in every list.
        var hidden = stacked.Select(copy => copy.Hidden).ToHashSet();

        // Segments, flex ducts, air terminals and generic models have no bridge list, so their
        // hidden copies are dropped entirely.
        raw.DuctSegments = raw.DuctSegments.Where(e => !hidden.Contains(e.ElementId)).ToList();
        raw.PipeSegments = raw.PipeSegments.Where(e => !hidden.Contains(e.ElementId)).ToList();
        raw.FlexDucts = raw.FlexDucts.Where(e => !hidden.Contains(e.ElementId)).ToList();
        raw.AirTerminals = raw.AirTerminals.Where(e => !hidden.Contains(e.ElementId)).ToList();
        raw.GenericModels = raw.GenericModels.Where(e => !hidden.Contains(e.ElementId)).ToList();

        // Each pair of calls replaces the tagged list with its unhidden elements. It replaces the
        // bridge list with the old bridge entries plus the hidden elements, so topology can still
        // route through them.
        raw.DuctFittings = Split(raw.DuctFittings, raw.DuctTopologyBridgeFittings, hidden, e => e.ElementId, out var ductBridgeFittings);
        raw.DuctTopologyBridgeFittings = ductBridgeFittings;

        raw.DuctAccessories = Split(raw.DuctAccessories, raw.DuctTopologyBridgeAccessories, hidden, e => e.ElementId, out var ductBridgeAccessories);
        raw.DuctTopologyBridgeAccessories = ductBridgeAccessories;

        raw.PipeFittings = Split(raw.PipeFittings, raw.PipeTopologyBridgeFittings, hidden, e => e.ElementId, out var pipeBridgeFittings);
        raw.PipeTopologyBridgeFittings = pipeBridgeFittings;

        raw.PipeAccessories = Split(raw.PipeAccessories, raw.PipeTopologyBridgeAccessories, hidden, e => e.ElementId, out var pipeBridgeAccessories);
        raw.PipeTopologyBridgeAccessories = pipeBridgeAccessories;

        raw.MechanicalEquipment = Split(raw.MechanicalEquipment, raw.PipeTopologyBridgeEquipment, hidden, e => e.ElementId, out var bridgeEquipment);
        raw.PipeTopologyBridgeEquipment = bridgeEquipment;
    }

    /// <summary>Hidden copies leave the tagged list but stay available for topology.</summary>
    private static List<T> Split<T>(
        IReadOnlyList<T> tagged,
        IReadOnlyList<T> bridge,
        HashSet<ElementKey> hidden,
        Func<T, ElementKey> key,
        out List<T> bridged)
    {
        // Existing bridge entries come first, then hidden tagged elements in their original order.
        // Both results are new lists built from the inputs.
        bridged = new List<T>();
        bridged.AddRange(bridge);
        bridged.AddRange(tagged.Where(e => hidden.Contains(key(e))));
        return tagged.Where(e => !hidden.Contains(key(e))).ToList();
    }

    /// <summary>
    /// Lazily yields one shape per element in a fixed order of lists, ducts first and generic
    /// models last; Find re-sorts them afterwards.
    /// </summary>
    private static IEnumerable<Shape> Shapes(RawPipelineData raw)
    {
        foreach (var duct in raw.DuctSegments)
        {
            // Duct sizes are compared position by position, so a missing value matches only
            // another missing value. Fabrication ducts get their own group and never pair with
            // ordinary ducts.
            yield return Run(
                duct.ElementId,
                duct.SourceKind == DuctSourceKind.Fabrication ? ElementGroup.FabricationDuct : ElementGroup.Duct,
                duct.FamilyName,
                duct.TypeName,
                duct.SystemAbbreviation,
                duct.Mark,
                duct.CenterElevation,
                [duct.StartPoint, duct.EndPoint],
                [duct.Width, duct.Height, duct.Diameter, duct.InsulationThickness]);
        }

        foreach (var pipe in raw.PipeSegments)
        {
            // Pipes compare only diameter and insulation thickness.
            yield return Run(
                pipe.ElementId,
                ElementGroup.Pipe,
                pipe.FamilyName,
                pipe.TypeName,
                pipe.SystemAbbreviation,
                pipe.Mark,
                pipe.CenterElevation,
                [pipe.StartPoint, pipe.EndPoint],
                [pipe.Diameter, pipe.InsulationThicknessMm]);
        }

        foreach (var flex in raw.FlexDucts)
        {
            // A flex duct with fewer than two path points falls back to its start and end points,
            // so Run always receives at least two points.
            IReadOnlyList<RawPoint> path = flex.PathPoints.Count < 2
                ? [flex.StartPoint, flex.EndPoint]
                : flex.PathPoints;

            // The height used for ordering is the middle of the bounding box in Z, or the start
            // point's Z when there is no box.
            yield return Run(
                flex.ElementId,
                ElementGroup.FlexDuct,
                flex.FamilyName,
                flex.TypeName,
                flex.SystemAbbreviation,
                flex.Mark,
                Middle(flex.BoundingBox, flex.StartPoint),
                path,
                [flex.Width, flex.Height, flex.Diameter, flex.InsulationThickness]);
        }

        foreach (var fitting in raw.DuctFittings)
        {
            // Duct fittings pass no mark, so their marks never prevent a match, and they carry no
            // facing.
            yield return Point(
                fitting.ElementId,
                fitting.SourceKind == DuctSourceKind.Fabrication ? ElementGroup.FabricationDuctFitting : ElementGroup.DuctFitting,
                fitting.FamilyName,
                fitting.TypeName,
                fitting.SystemAbbreviation,
                null,
                fitting.Origin,
                fitting.BoundingBox,
                fitting.Connectors,
                null);
        }

        foreach (var accessory in raw.DuctAccessories)
        {
            yield return Point(
                accessory.ElementId,
                accessory.SourceKind == DuctSourceKind.Fabrication ? ElementGroup.FabricationDuctAccessory : ElementGroup.DuctAccessory,
                accessory.FamilyName,
                accessory.TypeName,
                accessory.SystemAbbreviation,
                accessory.Mark,
                accessory.Origin,
                accessory.BoundingBox,
                accessory.Connectors,
                null);
        }

        // Pipe fittings and accessories flagged IsTopologyOnly are never compared, so they are
        // never hidden and Remove leaves them in the tagged list.
        foreach (var fitting in raw.PipeFittings.Where(e => !e.IsTopologyOnly))
        {
            yield return Point(fitting.ElementId, ElementGroup.PipeFitting, fitting.FamilyName, fitting.TypeName, fitting.SystemAbbreviation, fitting.Mark, fitting.Origin, fitting.BoundingBox, fitting.Connectors, null);
        }

        foreach (var accessory in raw.PipeAccessories.Where(e => !e.IsTopologyOnly))
        {
            yield return Point(accessory.ElementId, ElementGroup.PipeAccessory, accessory.FamilyName, accessory.TypeName, accessory.SystemAbbreviation, accessory.Mark, accessory.Origin, accessory.BoundingBox, accessory.Connectors, null);
        }

        foreach (var terminal in raw.AirTerminals)
        {
            // The empty size list is replaced with the airflow, so terminals whose airflows differ
            // by more than ToleranceMm do not match. Terminals also compare facing.
            yield return Point(terminal.ElementId, ElementGroup.AirTerminal, terminal.FamilyName, terminal.TypeName, terminal.SystemAbbreviation, terminal.Mark, terminal.Origin, terminal.BoundingBox, terminal.Connectors, terminal.OrientationAxis)
                with { Sizes = [terminal.Airflow] };
        }

        foreach (var equipment in raw.MechanicalEquipment)
        {
            yield return Point(equipment.ElementId, ElementGroup.MechanicalEquipment, equipment.FamilyName, equipment.TypeName, equipment.SystemAbbreviation, equipment.Mark, equipment.Origin, equipment.BoundingBox, equipment.Connectors, equipment.OrientationAxis);
        }

        foreach (var model in raw.GenericModels)
        {
            yield return Point(model.ElementId, ElementGroup.GenericModel, model.FamilyName, model.TypeName, model.SystemAbbreviation, model.Mark, model.Origin, model.BoundingBox, model.Connectors, model.OrientationAxis);
        }
    }

    /// <summary>
    /// Points is the path itself, and EitherWay lets the path match a copy drawn in the opposite
    /// direction. Runs carry no connectors and no facing.
    /// </summary>
    private static Shape Run(
        ElementKey key,
        ElementGroup group,
        string family,
        string type,
        string system,
        string? mark,
        double elevation,
        IReadOnlyList<RawPoint> path,
        IReadOnlyList<double?> sizes)
    {
        // The anchor is the plan midpoint of the first and last path points, which stays the same
        // when the path is reversed. Example: a path from (0, 0) to (10, 4) anchors at (5, 2). Z
        // is zero because cells use only X and Y.
        var anchor = new RawPoint(
            (path[0].X + path[path.Count - 1].X) / 2d,
            (path[0].Y + path[path.Count - 1].Y) / 2d,
            0d);

        return new Shape(key, group, family, type, system, mark, elevation, anchor, path, true, sizes, [], null);
    }

    private static Shape Point(
        ElementKey key,
        ElementGroup group,
        string family,
        string type,
        string system,
        string? mark,
        RawPoint origin,
        RawBoundingBox? box,
        IReadOnlyList<RawConnector> connectors,
        RawPoint? facing)
    {
        // With a box, Points has three entries, and without one it has a single entry. Lifted
        // rejects lists of different lengths, so a boxed element never matches an unboxed one. The
        // box corners make extent, not just position, part of the match.
        IReadOnlyList<RawPoint> points = box is not null
            ? [origin, box.Min, box.Max]
            : [origin];

        return new Shape(
            key,
            group,
            family,
            type,
            system,
            mark,
            Middle(box, origin),
            origin,
            points,
            false,
            [],
            connectors.Select(connector => connector.Origin).ToList(),
            facing);
    }

    /// <summary>
    /// Example: a box spanning Z 2800 to 3000 gives 2900.
    /// </summary>
    private static double Middle(RawBoundingBox? box, RawPoint fallback) =>
        box is not null ? (box.Min.Z + box.Max.Z) / 2d : fallback.Z;

    /// <summary>
    /// Math.Floor keeps negative coordinates on the correct side. Example: (1234.6, -0.4) lands in
    /// cell (1234, -1), not (1234, 0).
    /// </summary>
    private static (long, long) Cell(RawPoint anchor) =>
        ((long)Math.Floor(anchor.X / ToleranceMm), (long)Math.Floor(anchor.Y / ToleranceMm));

    /// <summary>
    /// Yields nine cells, the given cell included.
    /// </summary>
    private static IEnumerable<(long, long)> Neighbours((long, long) cell)
    {
        for (var dx = -1L; dx <= 1L; dx++)
        {
            for (var dy = -1L; dy <= 1L; dy++)
            {
                yield return (cell.Item1 + dx, cell.Item2 + dy);
            }
        }
    }

    private sealed record Shape(
        ElementKey Key,
        ElementGroup Group,
        string Family,
        string Type,
        string System,
        string? Mark,
        double Elevation,
        RawPoint Anchor,
        IReadOnlyList<RawPoint> Points,
        bool EitherWay,
        IReadOnlyList<double?> Sizes,
        IReadOnlyList<RawPoint> Connectors,
        RawPoint? Facing)
    {
        /// <summary>
        /// Group, names, mark and every size must agree before geometry is tested. Points may also
        /// match in reverse when this shape is a run. Connectors are compared as an unordered set,
        /// in plan only.
        /// </summary>
        public bool Matches(Shape other) =>
            Group == other.Group
            && Family == other.Family
            && Type == other.Type
            && System == other.System
            && Mark == other.Mark
            && Sizes.Count == other.Sizes.Count
            && Sizes.Zip(other.Sizes, Same).All(same => same)
            && SameFacing(Facing, other.Facing)
            && (Lifted(Points, other.Points) || EitherWay && Lifted(Points, other.Points.Reverse().ToList()))
            && SameSet(Connectors, other.Connectors);

        /// <summary>Same points in plan, and in height apart by one common lift.</summary>
        private static bool Lifted(IReadOnlyList<RawPoint> a, IReadOnlyList<RawPoint> b)
        {
            // Empty lists never match, so two shapes with no points are not treated as copies.
            if (a.Count != b.Count || a.Count == 0)
            {
                return false;
            }

            // The lift comes from the first pair, and every other pair must keep that height
            // difference within ToleranceMm. Example: heights 3000 and 3010 against 2700 and
            // 2710.5 give a lift of 300; the second pair is off by 0.5 and passes.
            var lift = a[0].Z - b[0].Z;
            return a.Zip(b, (p, q) => Near(p, q) && Math.Abs(p.Z - q.Z - lift) <= ToleranceMm).All(same => same);
        }

        private static bool SameSet(IReadOnlyList<RawPoint> a, IReadOnlyList<RawPoint> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            // Each matched point removes its candidate from a working copy, so no point of b is
            // used twice, and two connectors at one spot need two on the other side. An empty pair
            // of lists matches.
            var remaining = b.ToList();
            foreach (var point in a)
            {
                var index = remaining.FindIndex(candidate => Near(point, candidate));
                if (index < 0)
                {
                    return false;
                }

                remaining.RemoveAt(index);
            }

            return true;
        }

        /// <summary>
        /// Two missing values are equal, a missing and a present value are not, and present values
        /// must be within ToleranceMm.
        /// </summary>
        private static bool Same(double? a, double? b) =>
            a.HasValue
                ? b.HasValue && Math.Abs(a.Value - b.Value) <= ToleranceMm
                : !b.HasValue;

        /// <summary>
        /// Two absent facings count as the same; exactly one absent does not.
        /// </summary>
        private static bool SameFacing(RawPoint? a, RawPoint? b) =>
            a is not null
                ? b is not null && Math.Abs(a.X - b.X) <= FacingTolerance && Math.Abs(a.Y - b.Y) <= FacingTolerance
                : b is null;

        /// <summary>
        /// Only X and Y are tested; callers handle height separately.
        /// </summary>
        private static bool Near(RawPoint a, RawPoint b) =>
            Math.Abs(a.X - b.X) <= ToleranceMm && Math.Abs(a.Y - b.Y) <= ToleranceMm;
    }
}
