/*
 * Converts a Revit view's crop region into the placement engine's 2D terms. GetCropBoundaryMm
 * turns the crop into millimetre loops, and GetAnnotationProbePoint picks a model point well
 * inside the crop for a 2D intersection filter. Both rely on TryGetCropShapeLoops, which
 * tessellates the crop shape into vertex rings and reports failure when the crop is inactive or
 * unreadable. The probe search projects each loop onto the view's right and up axes, scores
 * interior candidates by their squared distance to the nearest edge, and lifts the winner back
 * into model space at the view's elevation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Pipeline;

public static class ViewCropExtractor
{
    /// <summary>
    /// Revit's internal length unit is the foot, so multiplying by 304.8 gives millimetres.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Returns the crop ℛ in mm. When <see cref="View.CropBoxActive"/>
    /// is false, or the view has no crop box, returns <see cref="PlacementCropBoundary.Uncropped"/>.
    /// The stored Min/Max are in the view-local frame; the transform maps
    /// them to the model frame that the bbox query uses.
    ///
    /// Uses the full crop shape (CropRegionShapeManager) so non-rectangular crops that
    /// Revit does not expose as a single rectangle still clip correctly. Falls back to
    /// the stored BoundingBoxXYZ rectangle only when the CropBox is active but no crop
    /// loop can be read.
    /// </summary>
    public static PlacementCropBoundary GetCropBoundaryMm(View view)
    {
        if (!view.CropBoxActive) return PlacementCropBoundary.Uncropped;

        var boundingBox = view.CropBox;
        if (boundingBox is null) return PlacementCropBoundary.Uncropped;

        if (TryGetCropShapeLoops(view, out var loops))
        {
            // Only model X and Y are kept, so each loop becomes its plan projection. Loops with
            // near-zero area are discarded, and if none remain, the rectangle fallback below is
            // used.
            var boundaries = loops
                .Select(loop => (IReadOnlyList<Point2D>)loop
                    .Select(point => new Point2D(point.X * MmPerFoot, point.Y * MmPerFoot))
                    .ToArray())
                .Where(loop => System.Math.Abs(TwiceSignedArea(loop)) > 1e-9)
                .ToArray();

            if (boundaries.Length != 0)
                return PlacementCropBoundary.FromLoops(boundaries);
        }

        var transform = boundingBox.Transform;
        // All four corners share Min.Z. After the transform only X and Y are used, which gives the
        // crop rectangle in model plan coordinates.
        var corners = new[]
        {
            transform.OfPoint(new XYZ(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Min.Z)),
            transform.OfPoint(new XYZ(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Min.Z)),
            transform.OfPoint(new XYZ(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Min.Z)),
            transform.OfPoint(new XYZ(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Min.Z)),
        };

        return PlacementCropBoundary.FromPolygon(
            corners.Select(point => new Point2D(point.X * MmPerFoot, point.Y * MmPerFoot)).ToArray());
    }

    /// <summary>
    /// Model-frame point valid for FILTER_2D_INTERSECTS_POINT. Among the bounds center, the
    /// vertex average, the area centroid and a grid of candidates inside each crop loop, picks
    /// the one farthest from every crop edge (crop-center points can land in true gaps between
    /// crop segments).
    /// </summary>
    internal static XYZ GetAnnotationProbePoint(View view)
    {
        // The fallback probe is the view origin, or the transformed crop-box centre when a crop
        // box exists.
        var probe = view.Origin;
        if (view.CropBoxActive)
        {
            var box = view.CropBox;
            if (box is not null)
                probe = box.Transform.OfPoint((box.Min + box.Max) / 2.0);
        }

        if (!TryGetCropShapeLoops(view, out var loops))
            return AtViewElevation(view, probe);

        // Dotting with the normalised right and up vectors expresses each vertex in the view's own
        // 2D plane.
        var right = view.RightDirection.Normalize();
        var viewUp = view.UpDirection.Normalize();
        var best = (XYZ?)null;
        var bestClearance = double.NegativeInfinity;

        foreach (var loop in loops)
        {
            var local = loop
                .Select(point => new Point2D(point.DotProduct(right), point.DotProduct(viewUp)))
                .ToArray();

            if (!TryFindInteriorPoint(local, out var localPoint, out var clearance))
                continue;
            // Clearance is a squared distance. Squaring keeps the order of non-negative values, so
            // comparing squares picks the same loop as comparing distances.
            if (clearance <= bestClearance)
                continue;

            // Lift the view-local point back into the model frame, anchored at the loop's first vertex.
            var origin = loop[0];
            // With perpendicular right and up axes, the result has localPoint's coordinates along
            // those axes and keeps loop[0]'s offset along the third axis. AtViewElevation then
            // overwrites Z.
            var lifted = origin
                + right * (localPoint.X - origin.DotProduct(right))
                + viewUp * (localPoint.Y - origin.DotProduct(viewUp));
            best = lifted;
            bestClearance = clearance;
        }

        return AtViewElevation(view, best ?? probe);
    }

    private static bool TryGetCropShapeLoops(View view, out List<XYZ[]> loops)
    {
        loops = new List<XYZ[]>();
        if (!view.CropBoxActive) return false;

        try
        {
            var loopCollection = view.GetCropRegionShapeManager().GetCropShape();
            foreach (var loop in loopCollection)
            {
                var buffer = new List<XYZ>();
                foreach (var curve in loop)
                {
                    var tessellated = curve.Tessellate();
                    // The last tessellated point of each curve is skipped because it coincides
                    // with the start of the next curve, so each vertex appears once and the ring
                    // stays open.
                    for (var j = 0; j < tessellated.Count - 1; j++)
                        buffer.Add(tessellated[j]);
                }

                if (buffer.Count >= 3)
                    loops.Add(buffer.ToArray());
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // A failed read discards any loops already gathered, so callers get all or nothing and
            // fall back.
            loops.Clear();
        }
        catch (System.InvalidOperationException)
        {
            loops.Clear();
        }

        return loops.Count > 0;
    }

    private static double TwiceSignedArea(IReadOnlyList<Point2D> polygon)
    {
        var area = 0.0;
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area;
    }

    private static XYZ AtViewElevation(View view, XYZ point)
        => new(point.X, point.Y, (view as ViewPlan)?.GenLevel?.Elevation ?? view.Origin.Z);

    private static bool TryFindInteriorPoint(
        IReadOnlyList<Point2D> polygon,
        out Point2D point,
        out double clearance)
    {
        var minX = polygon.Min(vertex => vertex.X);
        var minY = polygon.Min(vertex => vertex.Y);
        var maxX = polygon.Max(vertex => vertex.X);
        var maxY = polygon.Max(vertex => vertex.Y);
        var candidates = new List<Point2D>
        {
            new((minX + maxX) / 2.0, (minY + maxY) / 2.0),
            new(polygon.Average(vertex => vertex.X), polygon.Average(vertex => vertex.Y)),
        };
        if (TryAreaCentroid(polygon, out var centroid)) candidates.Add(centroid);

        // 17 by 17 gives 289 cell centres. For example, with bounds from 0 to 170 in X, xi = 0
        // gives 5, and each step adds 10 up to 165.
        const int grid = 17;
        for (var xi = 0; xi < grid; xi++)
        for (var yi = 0; yi < grid; yi++)
        {
            candidates.Add(new Point2D(
                minX + (maxX - minX) * (xi + 0.5) / grid,
                minY + (maxY - minY) * (yi + 0.5) / grid));
        }

        point = default;
        clearance = double.NegativeInfinity;
        foreach (var candidate in candidates)
        {
            if (!PolygonUnion2D.ContainsPoint([polygon], candidate)) continue;
            var distanceSquared = MinimumEdgeDistanceSquared(polygon, candidate);
            if (distanceSquared <= clearance) continue;

            point = candidate;
            clearance = distanceSquared;
        }

        // This is false only when no candidate lies inside the polygon, because any accepted
        // candidate has a non-negative squared distance.
        return clearance >= 0.0;
    }

    /// <summary>
    /// Because signedArea holds twice the area, dividing by 3 times it equals the usual division by
    /// 6 times the area. Zero-area rings fail, so the centroid is only an optional candidate.
    /// </summary>
    private static bool TryAreaCentroid(IReadOnlyList<Point2D> polygon, out Point2D centroid)
    {
        var signedArea = 0.0;
        var centroidX = 0.0;
        var centroidY = 0.0;
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            var cross = current.X * next.Y - next.X * current.Y;
            signedArea += cross;
            centroidX += (current.X + next.X) * cross;
            centroidY += (current.Y + next.Y) * cross;
        }

        if (System.Math.Abs(signedArea) <= 1e-12)
        {
            centroid = default;
            return false;
        }

        centroid = new Point2D(centroidX / (3.0 * signedArea), centroidY / (3.0 * signedArea));
        return true;
    }

    private static double MinimumEdgeDistanceSquared(IReadOnlyList<Point2D> polygon, Point2D point)
    {
        var minimum = double.PositiveInfinity;
        for (var index = 0; index < polygon.Count; index++)
        {
            var start = polygon[index];
            var segment = polygon[(index + 1) % polygon.Count] - start;
            var lengthSquared = segment.DotProduct(segment);
            // Projects the point onto the edge and clamps the result to the segment; a zero-length
            // edge uses its start vertex. For example, the edge (0,0)-(10,0) and the point (12,3)
            // give a parameter of 1.2, clamped to 1, so the closest point is (10,0) and the
            // squared distance is 13.
            var parameter = lengthSquared <= 1e-18
                ? 0.0
                : System.Math.Max(
                    0.0,
                    System.Math.Min(1.0, (point - start).DotProduct(segment) / lengthSquared));
            var closest = start + segment * parameter;
            var delta = point - closest;
            minimum = System.Math.Min(minimum, delta.DotProduct(delta));
        }

        return minimum;
    }
}
