/*
 * Turns a Revit section view into the placement inputs used by Galvoto.Compute. The outputs are a
 * coordinate frame in millimetres, model display limits made of a 2D rectangular crop boundary
 * plus a depth range, and a ViewPlacementContext that combines those limits with the view scale.
 * ReadSectionPlacementContext calls ReadSectionModelDisplayLimits, which builds the frame and then
 * reads the crop loop and crop box. SectionCropGeometryBuilder does the Revit-free validation on
 * the projected numbers. Unsupported views and crop shapes come back as typed failure results
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Adapters.Geometry;
using RevitPoint3D = Galvoto.Compute.Elements.Point3D;
using RevitVector3D = Galvoto.Compute.Elements.Vector3D;

namespace Galvoto.Revit.Adapters.Views;

public static class RevitViewContextReader
{
    public static ViewCoordinateFrame ReadCoordinateFrame(View view)
    {
        if (view is null)
            throw new ArgumentNullException(nameof(view));

        // The origin and crop points go through RevitUnitConverter.ToMm, but directions are passed
        // unchanged because CreateFrame normalises them.
        var origin = view.Origin;
        return RevitViewBasisBuilder.CreateFrame(
            new RevitPoint3D(
                RevitUnitConverter.ToMm(origin.X),
                RevitUnitConverter.ToMm(origin.Y),
                RevitUnitConverter.ToMm(origin.Z)),
            ToVector(view.RightDirection),
            ToVector(view.UpDirection),
            ToVector(view.ViewDirection));
    }

    public static SectionModelDisplayLimitsReadResult ReadSectionModelDisplayLimits(View view)
    {
        if (view is null)
            throw new ArgumentNullException(nameof(view));
        // Checks run in a fixed order, each with its own reason, so the first unmet condition
        // decides the reported failure.
        if (view.ViewType != ViewType.Section)
            return SectionModelDisplayLimitsReadResult.Fail(
                SectionModelDisplayLimitsFailure.NotSectionView);
        if (!view.CropBoxActive)
            return SectionModelDisplayLimitsReadResult.Fail(
                SectionModelDisplayLimitsFailure.ModelCropInactive);

        // Anything thrown while building the frame or reading the crop, including an
        // ArgumentException from a degenerate frame, is reported as CropReadFailed.
        try
        {
            var frame = ReadCoordinateFrame(view);
            var cropBox = view.CropBox;
            if (cropBox is null || cropBox.Transform is null)
                return SectionModelDisplayLimitsReadResult.Fail(
                    SectionModelDisplayLimitsFailure.CropReadFailed);

            var cropManager = view.GetCropRegionShapeManager();
            if (cropManager.Split)
                return SectionModelDisplayLimitsReadResult.Fail(
                    SectionModelDisplayLimitsFailure.SplitModelCrop);

            // Only a single unsplit loop continues; split crops and any other loop count get
            // separate failure reasons.
            var loops = cropManager.GetCropShape();
            if (loops is null || loops.Count != 1)
                return SectionModelDisplayLimitsReadResult.Fail(
                    SectionModelDisplayLimitsFailure.UnsupportedModelCropLoopCount);

            if (!TryReadCropLoop(loops[0], frame, out var vertices))
                return SectionModelDisplayLimitsReadResult.Fail(
                    SectionModelDisplayLimitsFailure.NonRectangularModelCrop);

            // The loop must also form an axis-aligned rectangle in view coordinates, and an
            // uncropped result is refused here because Success would throw on it.
            if (!SectionCropGeometryBuilder.TryCreateRectangularBoundary(vertices, out var boundary)
                || boundary is null
                || boundary.IsUncropped)
                return SectionModelDisplayLimitsReadResult.Fail(
                    SectionModelDisplayLimitsFailure.NonRectangularModelCrop);

            // Depth comes from the crop box rather than the loop, which only gives the in-plane
            // outline.
            if (!TryReadCropDepthRange(cropBox, frame, out var depthRange) || depthRange is null)
                return SectionModelDisplayLimitsReadResult.Fail(
                    SectionModelDisplayLimitsFailure.CropReadFailed);

            return SectionModelDisplayLimitsReadResult.Success(
                new ViewModelDisplayLimits(boundary, depthRange));
        }
        catch (Exception)
        {
            return SectionModelDisplayLimitsReadResult.Fail(
                SectionModelDisplayLimitsFailure.CropReadFailed);
        }
    }

    public static ViewPlacementContextReadResult ReadSectionPlacementContext(View view)
    {
        if (view is null)
            throw new ArgumentNullException(nameof(view));

        // Any limits failure is passed along as the inner reason next to
        // SectionModelDisplayLimitsUnavailable.
        var modelLimitsResult = ReadSectionModelDisplayLimits(view);
        if (modelLimitsResult.Limits is null)
            return ViewPlacementContextReadResult.Fail(
                ViewPlacementContextFailure.SectionModelDisplayLimitsUnavailable,
                modelLimitsResult.Failure);

        try
        {
            // The annotation crop parameter must exist, be stored as an integer and be 0; any
            // non-zero value means annotation crop is on, which is unsupported.
            var annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            if (annotationCrop is null || annotationCrop.StorageType != StorageType.Integer)
                return ViewPlacementContextReadResult.Fail(
                    ViewPlacementContextFailure.AnnotationCropReadFailed);
            if (annotationCrop.AsInteger() != 0)
                return ViewPlacementContextReadResult.Fail(
                    ViewPlacementContextFailure.AnnotationCropActiveUnsupported);

            if (view.Scale <= 0)
                return ViewPlacementContextReadResult.Fail(
                    ViewPlacementContextFailure.InvalidViewScale);

            // The section's crop is carried by the model display limits, so the placement crop
            // boundary itself is Uncropped.
            var context = new Galvoto.Compute.Placement.ViewPlacementContext(
                PipelineViewKind.Section,
                view.Scale,
                ReadCoordinateFrame(view),
                modelLimitsResult.Limits,
                PlacementCropBoundary.Uncropped);
            return ViewPlacementContextReadResult.Success(context);
        }
        catch (Exception)
        {
            return ViewPlacementContextReadResult.Fail(
                ViewPlacementContextFailure.ContextReadFailed);
        }
    }

    /// <summary>
    /// Accepts only a loop of exactly four Line curves that join end to start, wrapping from the
    /// last curve back to the first. It returns each curve's first endpoint projected into view
    /// millimetres, in loop order. Arcs, other counts and gaps return false with an empty or
    /// partial list.
    /// </summary>
    private static bool TryReadCropLoop(
        CurveLoop loop, ViewCoordinateFrame frame, out List<Galvoto.Compute.Placement.Math.Point2D> vertices)
    {
        vertices = [];
        if (loop is null)
            return false;

        var curves = new List<Curve>();
        foreach (var curve in loop)
            curves.Add(curve);
        if (curves.Count != 4)
            return false;

        for (var index = 0; index < curves.Count; index++)
        {
            if (curves[index] is not Line)
                return false;

            // Here end is each curve's first endpoint and previousEnd its second; the names are
            // used as they stand.
            var end = curves[index].GetEndPoint(0);
            var previousEnd = curves[index].GetEndPoint(1);
            var nextStart = curves[(index + 1) % curves.Count].GetEndPoint(0);
            // The gap tolerance is in Revit's internal length units, since the points are compared
            // before any conversion to millimetres.
            if (previousEnd.DistanceTo(nextStart) > 0.000001)
                return false;

            vertices.Add(frame.ProjectModelPointToViewMm(ToPoint(end)));
        }

        return true;
    }

    /// <summary>
    /// Takes the eight corners of the crop box in its own coordinates, maps them to model space
    /// through the box Transform, converts them to millimetres and records each one's view depth.
    /// The eight values match the count TryCreateDepthRange requires.
    /// </summary>
    private static bool TryReadCropDepthRange(
        BoundingBoxXYZ cropBox, ViewCoordinateFrame frame, out ViewDepthRange depthRange)
    {
        var projectedDepths = new List<double>(capacity: 8);
        var transform = cropBox.Transform;
        var xValues = new[] { cropBox.Min.X, cropBox.Max.X };
        var yValues = new[] { cropBox.Min.Y, cropBox.Max.Y };
        var zValues = new[] { cropBox.Min.Z, cropBox.Max.Z };

        foreach (var x in xValues)
        foreach (var y in yValues)
        foreach (var z in zValues)
        {
            var modelPoint = transform.OfPoint(new XYZ(x, y, z));
            projectedDepths.Add(frame.GetViewDepthMm(ToPoint(modelPoint)));
        }

        return SectionCropGeometryBuilder.TryCreateDepthRange(projectedDepths, out depthRange);
    }

    private static RevitPoint3D ToPoint(XYZ value)
        => new(
            RevitUnitConverter.ToMm(value.X),
            RevitUnitConverter.ToMm(value.Y),
            RevitUnitConverter.ToMm(value.Z));

    private static RevitVector3D ToVector(XYZ value)
        => new(value.X, value.Y, value.Z);
}

/// <summary>
/// Validates projected crop data without touching Revit: four vertices must form an axis-aligned
/// rectangle, and eight depths must span a non-trivial range. All tolerances are 0.1 mm.
/// </summary>
internal static class SectionCropGeometryBuilder
{
    private const double CoordinateToleranceMm = 0.1;

    internal static bool TryCreateRectangularBoundary(
        IReadOnlyList<Galvoto.Compute.Placement.Math.Point2D> vertices,
        out PlacementCropBoundary? boundary)
    {
        boundary = null;
        if (vertices is null || vertices.Count != 4)
            return false;

        for (var index = 0; index < vertices.Count; index++)
        {
            if (!IsFinite(vertices[index].X) || !IsFinite(vertices[index].Y))
                return false;
        }

        var minX = Min(vertices, point => point.X);
        var minY = Min(vertices, point => point.Y);
        var maxX = Max(vertices, point => point.X);
        var maxY = Max(vertices, point => point.Y);
        // Both extents must exceed the tolerance; a rectangle 0.1 mm or thinner is rejected.
        if (maxX - minX <= CoordinateToleranceMm || maxY - minY <= CoordinateToleranceMm)
            return false;

        var coordinates = new(int X, int Y)[vertices.Count];
        var observedCorners = new HashSet<(int X, int Y)>();
        for (var index = 0; index < vertices.Count; index++)
        {
            var point = vertices[index];
            // Each vertex is snapped to a corner index: for (0,0),(100,0),(100,50),(0,50) the
            // corners are (0,0),(1,0),(1,1),(0,1). A vertex off every edge gives -1, and a
            // repeated corner fails the HashSet add.
            var x = NearlyEqual(point.X, minX) ? 0 : NearlyEqual(point.X, maxX) ? 1 : -1;
            var y = NearlyEqual(point.Y, minY) ? 0 : NearlyEqual(point.Y, maxY) ? 1 : -1;
            if (x < 0 || y < 0 || !observedCorners.Add((x, y)))
                return false;
            coordinates[index] = (x, y);
        }

        if (observedCorners.Count != 4)
            return false;

        // A 2x2 coordinate permutation can also represent a diagonal rectangle rotated inside the
        // section plane. A Cartesian crop boundary cannot represent that rotation, so each
        // polygon edge must vary exactly one coordinate and both axes must appear.
        for (var index = 0; index < coordinates.Length; index++)
        {
            var start = coordinates[index];
            var end = coordinates[(index + 1) % coordinates.Length];
            var varyX = start.X != end.X;
            var varyY = start.Y != end.Y;
            if (varyX == varyY)
                return false;
        }

        // On success the boundary is the min/max rectangle, so vertices within 0.1 mm of a corner
        // are squared off to it.
        boundary = PlacementCropBoundary.FromRect(
            new Galvoto.Compute.Placement.Math.Rect2D(minX, minY, maxX, maxY));
        return !boundary.IsUncropped;
    }

    internal static bool TryCreateDepthRange(
        IReadOnlyList<double> projectedDepthsMm, out ViewDepthRange? depthRange)
    {
        depthRange = null;
        // Exactly eight finite depths are required, one for each crop box corner.
        if (projectedDepthsMm is null || projectedDepthsMm.Count != 8)
            return false;

        var nearMm = double.PositiveInfinity;
        var farMm = double.NegativeInfinity;
        foreach (var depth in projectedDepthsMm)
        {
            if (!IsFinite(depth))
                return false;
            nearMm = Math.Min(nearMm, depth);
            farMm = Math.Max(farMm, depth);
        }

        // Near is the smallest depth and far the largest: depths from -500 to 2000 give the range
        // (-500, 2000). A span of 0.1 mm or less fails.
        if (farMm - nearMm <= CoordinateToleranceMm)
            return false;

        depthRange = new ViewDepthRange(nearMm, farMm);
        return true;
    }

    /// <summary>
    /// Min and Max start at infinity, so an empty list would return an infinite value; callers pass
    /// them four checked finite vertices.
    /// </summary>
    private static double Min(
        IReadOnlyList<Galvoto.Compute.Placement.Math.Point2D> points,
        Func<Galvoto.Compute.Placement.Math.Point2D, double> selector)
    {
        var value = double.PositiveInfinity;
        foreach (var point in points)
            value = Math.Min(value, selector(point));
        return value;
    }

    private static double Max(
        IReadOnlyList<Galvoto.Compute.Placement.Math.Point2D> points,
        Func<Galvoto.Compute.Placement.Math.Point2D, double> selector)
    {
        var value = double.NegativeInfinity;
        foreach (var point in points)
            value = Math.Max(value, selector(point));
        return value;
    }

    private static bool NearlyEqual(double first, double second)
        => Math.Abs(first - second) <= CoordinateToleranceMm;

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
