/*
 * Validates and freezes the geometry used to judge candidate secondary placement centers: host
 * inner rectangle, outer search limit, crop boundary, legal-center limits, four side-ordered
 * search regions and two kinds of forbidden shapes. The constructor copies every input list into a
 * read-only wrapper and builds a private x-sorted index over the original forbidden polygons from
 * the same array it exposes. LegalCenterBounds maps the host-frame center limits into a world
 * axis-aligned box, clipped by the crop bounds when cropped, and falls back to a zero-size box at
 * the outer search limit's center. Point queries test a center against the original polygons
 * through the index, or against each source object's union rings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

public sealed record SecondaryCenterSpaceModel
{
    /// <summary>
    /// Built once in the constructor from the same polygon array that backs
    /// OriginalForbiddenPolygons, so the index and the exposed list hold the same polygons.
    /// </summary>
    private readonly OriginalForbiddenPolygonIndex _originalForbiddenIndex;

    /// <summary>
    /// Creates the read-only original-center geometry contract.
    /// </summary>
    public SecondaryCenterSpaceModel(
        SecondaryRigidLayout layout,
        OBB hostInnerRectangle,
        OBB outerSearchLimit,
        PlacementCropBoundary cropBoundary,
        IReadOnlyList<Point2D>? legalCenterCropPolygon,
        Rect2D legalCenterCropBounds,
        SecondaryHostFrameCenterLimits legalCenterHostLimits,
        IReadOnlyList<SecondarySearchRegion> regions,
        IReadOnlyList<SecondaryForbiddenPolygon> originalForbiddenPolygons,
        IReadOnlyList<SecondarySourceForbiddenSpace> sourceForbiddenSpaces)
    {
        Guard.ThrowIfNull(layout);
        Guard.ThrowIfNull(cropBoundary);
        Guard.ThrowIfNull(regions);
        Guard.ThrowIfNull(originalForbiddenPolygons);
        Guard.ThrowIfNull(sourceForbiddenSpaces);

        // Snapshotting into an array means later changes to the caller's list cannot change the
        // validated order or contents.
        SecondarySearchRegion[] orderedRegions = regions.ToArray();
        if (orderedRegions.Length != 4)
        {
            throw new ArgumentException(
                "Secondary center-space model requires exactly four ordered regions (left, right, top, bottom).",
                nameof(regions));
        }

        for (int i = 0; i < orderedRegions.Length; i++)
        {
            SecondarySearchRegion region = orderedRegions[i]
                ?? throw new ArgumentException("Search regions cannot contain null entries.", nameof(regions));
            // Position i is checked against the enum value i, so index 0 must carry side value 0,
            // index 1 value 1, and so on up to 3.
            var expectedSide = (SecondarySearchRegionSide)i;
            if (region.Side != expectedSide)
            {
                throw new ArgumentException(
                    "Search regions must appear in fixed order left, right, top, bottom. " +
                    $"index={i}, expected={expectedSide}, actual={region.Side}.",
                    nameof(regions));
            }
        }

        SecondaryForbiddenPolygon[] polygons = originalForbiddenPolygons.ToArray();
        for (int i = 0; i < polygons.Length; i++)
        {
            if (polygons[i] is null)
            {
                throw new ArgumentException(
                    "Original forbidden polygons cannot contain null entries.",
                    nameof(originalForbiddenPolygons));
            }
        }

        SecondarySourceForbiddenSpace[] sourceSpaces = sourceForbiddenSpaces.ToArray();
        for (int i = 0; i < sourceSpaces.Length; i++)
        {
            if (sourceSpaces[i] is null)
            {
                throw new ArgumentException(
                    "Source forbidden spaces cannot contain null entries.",
                    nameof(sourceForbiddenSpaces));
            }
        }

        Layout = layout;
        HostInnerRectangle = hostInnerRectangle;
        OuterSearchLimit = outerSearchLimit;
        CropBoundary = cropBoundary;
        // A null crop polygon stays null; otherwise the points are copied before wrapping.
        LegalCenterCropPolygon = legalCenterCropPolygon is null
            ? null
            : new ReadOnlyCollection<Point2D>(legalCenterCropPolygon.ToArray());
        LegalCenterCropBounds = legalCenterCropBounds;
        LegalCenterHostLimits = legalCenterHostLimits;
        Regions = new ReadOnlyCollection<SecondarySearchRegion>(orderedRegions);
        OriginalForbiddenPolygons = new ReadOnlyCollection<SecondaryForbiddenPolygon>(polygons);
        SourceForbiddenSpaces = new ReadOnlyCollection<SecondarySourceForbiddenSpace>(sourceSpaces);
        _originalForbiddenIndex = new OriginalForbiddenPolygonIndex(polygons);
    }

    public SecondaryRigidLayout Layout { get; }
    public OBB HostInnerRectangle { get; }
    public OBB OuterSearchLimit { get; }
    public PlacementCropBoundary CropBoundary { get; }

    /// <summary>
    /// Exact post-crop boundary polygon for host-frame center limits. This is not a conservative
    /// bounding box. It is the legal result of clipping the host inner rectangle by the aggregated
    /// cropped placement boundary.
    /// </summary>
    public IReadOnlyList<Point2D>? LegalCenterCropPolygon { get; }

    /// <summary>
    /// Rectangular bounds of LegalCenterCropPolygon only. Host-frame rectangular center limits are
    /// separate and are used by the exact validator to prevent a post-crop bounding-box violation.
    /// </summary>
    public Rect2D LegalCenterCropBounds { get; }

    public SecondaryHostFrameCenterLimits LegalCenterHostLimits { get; }

    /// <summary>
    /// Axis-aligned intersection of LegalCenterHostLimits and, when cropped, LegalCenterCropBounds.
    /// </summary>
    public Rect2D LegalCenterBounds
    {
        get
        {
            // Empty host limits, or a cropped boundary whose crop bounds have negative width or
            // height, yield a zero-size box at OuterSearchLimit.Center. When uncropped, the crop
            // bounds are not consulted at all.
            if (LegalCenterHostLimits.IsEmpty
                || (!CropBoundary.IsUncropped && (LegalCenterCropBounds.Width < 0d
                    || LegalCenterCropBounds.Height < 0d)))
                return new Rect2D(OuterSearchLimit.Center.X, OuterSearchLimit.Center.Y,
                    OuterSearchLimit.Center.X, OuterSearchLimit.Center.Y);

            OBB hostFrame = HostInnerRectangle;
            // The host frame may be rotated, so the four limit corners are mapped to world space
            // and their extremes taken. Example: center (10,10), AxisX (0,1), AxisY (-1,0), T in
            // [0,2], D in [0,1] give corners (10,10), (10,12), (9,12), (9,10), so x spans [9,10]
            // and y spans [10,12].
            Point2D[] corners =
            {
                HostToWorld(hostFrame, LegalCenterHostLimits.MinT, LegalCenterHostLimits.MinD),
                HostToWorld(hostFrame, LegalCenterHostLimits.MaxT, LegalCenterHostLimits.MinD),
                HostToWorld(hostFrame, LegalCenterHostLimits.MaxT, LegalCenterHostLimits.MaxD),
                HostToWorld(hostFrame, LegalCenterHostLimits.MinT, LegalCenterHostLimits.MaxD)
            };

            // When cropped, each side is tightened to the crop bounds, giving the intersection of
            // the two boxes.
            double minX = CropBoundary.IsUncropped
                ? corners.Min(process => process.X)
                : System.Math.Max(LegalCenterCropBounds.MinX, corners.Min(process => process.X));
            double maxX = CropBoundary.IsUncropped
                ? corners.Max(process => process.X)
                : System.Math.Min(LegalCenterCropBounds.MaxX, corners.Max(process => process.X));
            double minY = CropBoundary.IsUncropped
                ? corners.Min(process => process.Y)
                : System.Math.Max(LegalCenterCropBounds.MinY, corners.Min(process => process.Y));
            double maxY = CropBoundary.IsUncropped
                ? corners.Max(process => process.Y)
                : System.Math.Min(LegalCenterCropBounds.MaxY, corners.Max(process => process.Y));
            // An empty intersection falls back to the same zero-size box at the outer search
            // limit's center as the early return.
            if (minX > maxX || minY > maxY)
                return new Rect2D(OuterSearchLimit.Center.X, OuterSearchLimit.Center.Y,
                    OuterSearchLimit.Center.X, OuterSearchLimit.Center.Y);

            return new Rect2D(minX, minY, maxX, maxY);
        }
    }

    public IReadOnlyList<SecondarySearchRegion> Regions { get; }
    public IReadOnlyList<SecondaryForbiddenPolygon> OriginalForbiddenPolygons { get; }
    public IReadOnlyList<SecondarySourceForbiddenSpace> SourceForbiddenSpaces { get; }

    /// <summary>
    /// Membership by original numbered polygons using existing PolygonCenterCoordinateLocator
    /// tolerance semantics: interior and polygon boundary are forbidden.
    /// </summary>
    public bool IsForbiddenByOriginals(Point2D center)
    {
        // Delegates to the x-sorted index, which only runs the ring test on polygons whose bounds
        // are near the point.
        return _originalForbiddenIndex.Contains(center);
    }

    /// <summary>
    /// Membership by each segmented source object's aggregate union.
    /// </summary>
    public bool IsForbiddenByUnions(Point2D center)
    {
        // Returns false when there are no source spaces; otherwise stops at the first union that
        // contains the center.
        return SourceForbiddenSpaces.Any(source =>
            PolygonUnion2D.ContainsPoint(source.UnionRings, center));
    }

    /// <summary>
    /// t is measured along the frame's AxisX and d along its AxisY, both from the frame center.
    /// </summary>
    private static Point2D HostToWorld(OBB hostFrame, double t, double d)
    {
        return hostFrame.Center + hostFrame.AxisX * t + hostFrame.AxisY * d;
    }

    /// <summary>
    /// Avoids a full scan of the original polygons for every query by sorting them by their
    /// x-ranges. The 0.01 mm tolerance used by PolygonCenterCoordinateLocator widens the queried
    /// coordinate range.
    /// </summary>
    private sealed class OriginalForbiddenPolygonIndex
    {
        /// <summary>
        /// Widens the x query window on both sides and the y bounding-box prefilter in Contains.
        /// </summary>
        private const double ToleranceMm = 0.01d;
        private readonly IndexedPolygon[] _byMinX;
        private readonly IndexedPolygon[] _byMaxX;

        public OriginalForbiddenPolygonIndex(IReadOnlyList<SecondaryForbiddenPolygon> polygons)
        {
            IndexedPolygon[] indexed = polygons.Select(polygon => new IndexedPolygon(polygon)).ToArray();
            // In this order, every polygon with MinX at or below a value forms a prefix of the
            // array.
            _byMinX = indexed.OrderBy(polygon => polygon.MinX).ThenBy(polygon => polygon.MaxX).ToArray();
            // In this order, every polygon with MaxX at or above a value forms a suffix of the
            // array.
            _byMaxX = indexed.OrderBy(polygon => polygon.MaxX).ThenBy(polygon => polygon.MinX).ToArray();
        }

        public bool Contains(Point2D point)
        {
            // Any polygon whose x-range meets [lower, upper] lies in both the MinX prefix and the
            // MaxX suffix, so scanning either one with the full overlap check finds every
            // candidate.
            double lower = point.X - ToleranceMm;
            double upper = point.X + ToleranceMm;
            // Size of the prefix; the suffix size is _byMaxX.Length minus
            // firstWithMaxAtLeastLower. Example: A [0,5], B [3,8], C [10,12] and x = 4 give prefix
            // {A,B} (2) and suffix {A,B,C} (3), so the prefix is scanned.
            int minBeforeUpperCount = UpperBoundByMinX(upper);
            int firstWithMaxAtLeastLower = LowerBoundByMaxX(lower);

            // Iterate the smaller of the two x-sorted candidate sets.
            if (minBeforeUpperCount <= _byMaxX.Length - firstWithMaxAtLeastLower)
            {
                // The prefix only guarantees MinX <= upper; the overlap check inside Contains
                // still rejects polygons ending before lower.
                for (int i = 0; i < minBeforeUpperCount; i++)
                    if (Contains(_byMinX[i], point, lower, upper))
                        return true;
            }
            else
            {
                // The suffix only guarantees MaxX >= lower; Contains still rejects polygons
                // starting after upper.
                for (int i = firstWithMaxAtLeastLower; i < _byMaxX.Length; i++)
                    if (Contains(_byMaxX[i], point, lower, upper))
                        return true;
            }

            return false;
        }

        /// <summary>
        /// The cheap bound checks run first so that the ring test, and the lazy ring preparation it
        /// triggers, happens only for polygons whose widened box holds the point.
        /// </summary>
        private static bool Contains(IndexedPolygon polygon, Point2D point, double minX, double maxX)
        {
            return polygon.MinX <= maxX
                && polygon.MaxX >= minX
                && point.Y >= polygon.MinY - ToleranceMm
                && point.Y <= polygon.MaxY + ToleranceMm
                && PolygonUnion2D.ContainsPoint(polygon.PreparedRings, point);
        }

        /// <summary>
        /// Binary search for the first index whose MinX exceeds value, which equals the count of
        /// entries with MinX at or below it; returns 0 for an empty index.
        /// </summary>
        private int UpperBoundByMinX(double value)
        {
            int lower = 0;
            int upper = _byMinX.Length;
            while (lower < upper)
            {
                // Computing the midpoint from the span avoids overflowing lower + upper.
                int mid = lower + ((upper - lower) / 2);
                if (_byMinX[mid].MinX <= value)
                    lower = mid + 1;
                else
                    upper = mid;
            }

            return lower;
        }

        /// <summary>
        /// Binary search for the first index whose MaxX is at least value; every entry before it
        /// ends left of value.
        /// </summary>
        private int LowerBoundByMaxX(double value)
        {
            int lower = 0;
            int upper = _byMaxX.Length;
            while (lower < upper)
            {
                int mid = lower + ((upper - lower) / 2);
                if (_byMaxX[mid].MaxX < value)
                    lower = mid + 1;
                else
                    upper = mid;
            }

            return lower;
        }

        private sealed class IndexedPolygon
        {
            /// <summary>
            /// Filled on first use and reused by later queries on the same polygon.
            /// </summary>
            private IReadOnlyList<IReadOnlyList<Point2D>>? _preparedRings;

            public IndexedPolygon(SecondaryForbiddenPolygon source)
            {
                Points = source.Polygon;
                // A polygon with no points keeps MinX +infinity and MaxX -infinity, so the overlap
                // checks in Contains always reject it before any ring test.
                double minX = double.PositiveInfinity;
                double minY = double.PositiveInfinity;
                double maxX = double.NegativeInfinity;
                double maxY = double.NegativeInfinity;
                for (int i = 0; i < Points.Count; i++)
                {
                    Point2D point = Points[i];
                    minX = System.Math.Min(minX, point.X);
                    minY = System.Math.Min(minY, point.Y);
                    maxX = System.Math.Max(maxX, point.X);
                    maxY = System.Math.Max(maxY, point.Y);
                }

                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public IReadOnlyList<Point2D> Points { get; }

            public IReadOnlyList<IReadOnlyList<Point2D>> PreparedRings
            {
                // Reuses Points directly when it is already an array, otherwise copies it, and
                // prepares it as a single ring.
                get => _preparedRings ??= PolygonUnion2D.PrepareOwnedRings(
                    new[] { Points as Point2D[] ?? Points.ToArray() });
            }

            public double MinX { get; }
            public double MinY { get; }
            public double MaxX { get; }
            public double MaxY { get; }
        }
    }
}
