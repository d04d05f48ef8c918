/*
 * Finds up to ten tag-center positions along a zone's T axis, at one fixed band offset d, where a
 * tag of the given size and orientation avoids the surrounding entries, ordered by closeness to an
 * ideal T. For each allowed center range, every obstacle becomes a region of forbidden tag
 * centers: the obstacle polygon is summed with the reflected tag polygon and convex-hulled. That
 * region is projected into zone (T, D) coordinates and sliced at d into a T interval, and the
 * merged intervals are subtracted from the range. The remaining points from all ranges are
 * deduplicated and trimmed. Per-thread scratch buffers are reused, so several helpers return lists
 * that stay valid only until the next call on the same thread, while ForbiddenRegionCache keeps
 * built regions across bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

internal static class BandSearch
{
  /// <summary>
  /// Tolerance in millimetres for band, range and slice-width comparisons; ranges inverted by no
  /// more than this collapse to one point instead of being dropped.
  /// </summary>
  private const double ComparisonEpsilonMm = 0.001;
  /// <summary>
  /// ThreadStatic fields get no initializer because it would run for one thread only; each method
  /// creates its buffer on first use with ??= and clears it, so every thread has its own buffers.
  /// </summary>
  [ThreadStatic]
  private static List<double>? SampledCandidateScratch;
  [ThreadStatic]
  private static List<(double dist, int ordinal, double t)>? RankedCandidateScratch;
  [ThreadStatic]
  private static List<(double lo, double hi)>? ForbiddenIntervalScratch;
  /// <summary>
  /// Returned directly by BuildCollisionPolygon for box entries, so its corners are overwritten by
  /// the next box built on this thread.
  /// </summary>
  [ThreadStatic]
  private static Point2D[]? BoxCornerScratch;
  /// <summary>
  /// Grown by SortByXThenY to at least double its old length; it can be longer than the point
  /// count, so only the first count slots hold data.
  /// </summary>
  [ThreadStatic]
  private static (Point2D Point, int Index)[]? SortScratch;
  [ThreadStatic]
  private static List<Point2D>? LowerHullScratch;
  [ThreadStatic]
  private static List<Point2D>? UpperHullScratch;
  [ThreadStatic]
  private static List<Point2D>? SummedPointsScratch;

  /// <summary>
  /// Returns a fresh list of at most ten distinct T values, nearest to idealT first, or an empty
  /// array when no center range exists at d. When a cache is passed, its tag polygon replaces the
  /// one built from tagSize and orientation, so the cache must have been created or Reset for this
  /// same tag. An outside span switches to ranges clipped to that span.
  /// </summary>
  internal static IReadOnlyList<double> FindCandidateTsAtBand(
      IZone zone,
      IReadOnlyList<SpatialEntry> zoneEntries,
      ElementKey hostElementId,
      TagSize tagSize,
      TagOrientation orientation,
      double tagExtentInT,
      double tagExtentInD,
      double d,
      double idealT,
      CollisionPaddingProfile profile,
      ForbiddenRegionCache? forbiddenRegionCache = null,
      OutsideZoneCenterSpan? outsideCenterSpan = null,
      PrimaryZoneSearchDiagnostics? diagnostics = null)
  {
    var centerRanges = outsideCenterSpan is not null
        ? ResolveOutsideCenterRanges(zone, tagExtentInT, tagExtentInD, d, outsideCenterSpan)
        : ResolveValidCenterRanges(zone, tagExtentInT, tagExtentInD, d);
    if (centerRanges.Count == 0)
      return Array.Empty<double>();

    var centeredTagPolygon = forbiddenRegionCache?.CenteredTagPolygon
        ?? TagPlacementGeometryFactory.BuildCenteredTagPolygon(tagSize, orientation, zone);
    // Collects up to ten ranked points per range in thread scratch; NearestDistinct copies the
    // winners into a new list before returning.
    var sampled = SampledCandidateScratch ??= new List<double>();
    sampled.Clear();
    foreach (var range in centerRanges)
    {
      var forbiddenScope = AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.band.forbidden-intervals");
      var forbiddenIntervals = BuildExactForbiddenIntervals(
          zone, zoneEntries, hostElementId, centeredTagPolygon, d, range.Min, range.Max, profile,
          forbiddenRegionCache, diagnostics);
      // Disposing here ends the timing before merging, so only interval construction is measured.
      forbiddenScope.Dispose();
      // The forbidden list is thread scratch, so it has to be consumed here before the next range
      // rebuilds it.
      var merged = IntervalArithmetic.MergeIntervals(forbiddenIntervals);
      var allowed = IntervalArithmetic.ComplementInRange((range.Min, range.Max), merged);
      sampled.AddRange(IntervalArithmetic.RankCandidatePoints(allowed, idealT, 10));
    }

    return NearestDistinct(sampled, idealT, 10);
  }

  /// <summary>
  /// Drops exact duplicates (double.Equals, no epsilon), orders by |t - idealT| with first-seen
  /// order breaking ties, and copies the first limit values out of the scratch. Example: samples
  /// [5, 3, 5, 7] with idealT 5 keep 5, 3, 7; 3 and 7 are both 2 away, so 3, seen first, comes
  /// before 7. The duplicate scan is quadratic in the sample count.
  /// </summary>
  private static List<double> NearestDistinct(List<double> samples, double idealT, int limit)
  {
    var ranked = RankedCandidateScratch ??= new List<(double dist, int ordinal, double t)>();
    ranked.Clear();
    for (var sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
    {
      var sample = samples[sampleIndex];
      var duplicate = false;
      for (var rankedIndex = 0; rankedIndex < ranked.Count && !duplicate; rankedIndex++)
      {
        var existing = ranked[rankedIndex];
        duplicate = existing.t.Equals(sample);
      }

      if (!duplicate)
      {
        // The ordinal is the position among kept samples, which gives List.Sort, an unstable sort,
        // a deterministic tie-break.
        ranked.Add((System.Math.Abs(sample - idealT), ranked.Count, sample));
      }
    }

    ranked.Sort((a, b) =>
    {
      var compare = a.dist.CompareTo(b.dist);
      return compare != 0 ? compare : a.ordinal.CompareTo(b.ordinal);
    });

    var limited = System.Math.Min(limit, ranked.Count);
    var result = new List<double>(limited);
    for (var index = 0; index < limited; index++)
      result.Add(ranked[index].t);

    return result;
  }

  /// <summary>
  /// A variable-band zone supplies its own ranges at d; otherwise the zone's T limits are pulled in
  /// by half the tag's T extent so the whole tag stays inside. Example: T_min 0, T_max 100 and
  /// extent 20 give [10, 90].
  /// </summary>
  private static IReadOnlyList<(double Min, double Max)> ResolveValidCenterRanges(
      IZone zone,
      double tagExtentInT,
      double tagExtentInD,
      double d)
  {
    if (zone is IVariableBandZone variableBandZone)
    {
      // Ranges inverted by up to the epsilon become the single point Max; ranges inverted by more
      // are dropped.
      return variableBandZone.ResolveCenterRangesAtBand(d, tagExtentInT, tagExtentInD)
          .Where(range => range.Min <= range.Max + ComparisonEpsilonMm)
          .Select(range => range.Min <= range.Max ? range : (range.Max, range.Max))
          .ToList();
    }

    var clampedTMin = zone.T_min + tagExtentInT / 2.0;
    var clampedTMax = zone.T_max - tagExtentInT / 2.0;
    // A tag wider than the zone by more than the epsilon has no center; a tag only barely wider
    // collapses to the single center clampedTMax.
    if (clampedTMin > clampedTMax + ComparisonEpsilonMm)
      return Array.Empty<(double Min, double Max)>();

    if (clampedTMin > clampedTMax)
      clampedTMin = clampedTMax;

    return new[] { (Min: clampedTMin, Max: clampedTMax) };
  }

  /// <summary>
  /// Intersects each source range with the outside span, using the span itself as the only source
  /// for ordinary zones, with the same epsilon collapse; ranges missing the span are skipped, so
  /// the result can be empty.
  /// </summary>
  internal static IReadOnlyList<(double Min, double Max)> ResolveOutsideCenterRanges(
      IZone zone,
      double tagExtentInT,
      double tagExtentInD,
      double d,
      OutsideZoneCenterSpan centerSpan)
  {
    IReadOnlyList<(double Min, double Max)> sourceRanges;
    if (zone is IVariableBandZone variableBandZone)
    {
      sourceRanges = variableBandZone.ResolveCenterRangesAtBand(d, tagExtentInT, tagExtentInD)
          .Where(range => range.Min <= range.Max + ComparisonEpsilonMm)
          .Select(range => range.Min <= range.Max ? range : (range.Max, range.Max))
          .ToList();
    }
    else
    {
      sourceRanges = new[] { (centerSpan.MinT, centerSpan.MaxT) };
    }

    var ranges = new List<(double Min, double Max)>();
    foreach (var range in sourceRanges)
    {
      var min = System.Math.Max(range.Min, centerSpan.MinT);
      var max = System.Math.Min(range.Max, centerSpan.MaxT);
      if (min > max + ComparisonEpsilonMm)
        continue;

      if (min > max)
        min = max;

      ranges.Add((min, max));
    }

    return ranges;
  }

  /// <summary>
  /// For each entry not skipped for the host, finds the T interval its forbidden region covers at
  /// band d, clamped to the center range. The returned list is thread scratch cleared by the next
  /// call, and its intervals may overlap because the caller merges them.
  /// </summary>
  private static List<(double lo, double hi)> BuildExactForbiddenIntervals(
      IZone zone,
      IReadOnlyList<SpatialEntry> zoneEntries,
      ElementKey hostElementId,
      IReadOnlyList<Point2D> centeredTagPolygon,
      double d,
      double centerRangeLo,
      double centerRangeHi,
      CollisionPaddingProfile profile,
      ForbiddenRegionCache? forbiddenRegionCache,
      PrimaryZoneSearchDiagnostics? diagnostics)
  {
    var forbiddenIntervals = ForbiddenIntervalScratch ??= new List<(double lo, double hi)>();
    forbiddenIntervals.Clear();

    for (var entryIndex = 0; entryIndex < zoneEntries.Count; entryIndex++)
    {
      var entry = zoneEntries[entryIndex];
      if (EntryCollisionRules.ShouldSkipForHost(hostElementId, zone.AllowOwnBodyOverlap, entry))
        continue;

      var padding = EntryCollisionRules.ResolvePadding(hostElementId, entry, profile);
      // With a cache, the cache's tag polygon is used and centeredTagPolygon is ignored.
      var forbiddenRegion = forbiddenRegionCache?.GetOrBuildProjected(entry, padding, zone)
          ?? ProjectForbiddenRegion(BuildForbiddenCenterRegion(entry, padding, centeredTagPolygon), zone);
      // Degenerate regions, and regions whose D extent widened by the epsilon does not reach d,
      // are skipped before slicing.
      if (forbiddenRegion.Vertices.Count < 3 || forbiddenRegion.DMax < d - ComparisonEpsilonMm || forbiddenRegion.DMin > d + ComparisonEpsilonMm)
        continue;
      if (SliceForbiddenRegionAtBand(forbiddenRegion.Vertices, d, centerRangeLo, centerRangeHi) is { } interval)
      {
        forbiddenIntervals.Add(interval);
        diagnostics?.RecordForbidden(entry);
      }
    }

    return forbiddenIntervals;
  }

  /// <summary>
  /// An oriented box, checked first, grows each half-extent by paddingMm along its own axes; a
  /// convex polygon is inflated by CollisionMath; any other entry falls back to its padded bounding
  /// box. The box cases return the thread's four-corner scratch, which must be consumed before
  /// another box is built.
  /// </summary>
  private static IReadOnlyList<Point2D> BuildCollisionPolygon(SpatialEntry entry, double paddingMm)
  {
    var boxCorners = BoxCornerScratch ??= new Point2D[4];
    if (entry.OrientedBox is { } orientedBox)
    {
      var extentX = orientedBox.AxisX * (orientedBox.ExtentX + paddingMm);
      var extentY = orientedBox.AxisY * (orientedBox.ExtentY + paddingMm);
      boxCorners[0] = orientedBox.Center + extentX + extentY;
      boxCorners[1] = orientedBox.Center - extentX + extentY;
      boxCorners[2] = orientedBox.Center - extentX - extentY;
      boxCorners[3] = orientedBox.Center + extentX - extentY;
      return boxCorners;
    }

    if (entry.ConvexPolygon is not null)
      return CollisionMath.InflateConvexPolygon(entry.ConvexPolygon, paddingMm);

    var box = entry.BoundingBox.Inflate(paddingMm);
    boxCorners[0] = new Point2D(box.MinX, box.MinY);
    boxCorners[1] = new Point2D(box.MaxX, box.MinY);
    boxCorners[2] = new Point2D(box.MaxX, box.MaxY);
    boxCorners[3] = new Point2D(box.MinX, box.MaxY);
    return boxCorners;
  }

  private static IReadOnlyList<Point2D> BuildForbiddenCenterRegion(
      SpatialEntry entry,
      double paddingMm,
      IReadOnlyList<Point2D> centeredTagPolygon)
  {
    var collisionPolygon = BuildCollisionPolygon(entry, paddingMm);
    if (collisionPolygon.Count == 0)
      return Array.Empty<Point2D>();

    return BuildForbiddenCenterRegion(collisionPolygon, centeredTagPolygon);
  }

  /// <summary>
  /// A tag centered at c overlaps the obstacle where c + t = o for some tag point t and obstacle
  /// point o, so forbidden centers are o - t. The hull of all vertex differences (n times m points)
  /// is exactly that set when both polygons are convex and covers it otherwise. Example: obstacle
  /// [0,2]x[0,2] and tag [-1,1]x[-1,1] give [-1,3]x[-1,3].
  /// </summary>
  private static IReadOnlyList<Point2D> BuildForbiddenCenterRegion(
      IReadOnlyList<Point2D> obstaclePolygon,
      IReadOnlyList<Point2D> centeredTagPolygon)
  {
    var summedPoints = SummedPointsScratch ??= new List<Point2D>();
    summedPoints.Clear();
    for (var obstacleIndex = 0; obstacleIndex < obstaclePolygon.Count; obstacleIndex++)
    {
      var obstaclePoint = obstaclePolygon[obstacleIndex];
      for (var tagIndex = 0; tagIndex < centeredTagPolygon.Count; tagIndex++)
      {
        var tagPoint = centeredTagPolygon[tagIndex];
        summedPoints.Add(new Point2D(obstaclePoint.X - tagPoint.X, obstaclePoint.Y - tagPoint.Y));
      }
    }

    return ComputeConvexHull(summedPoints);
  }

  /// <summary>
  /// Memoizes forbidden regions per entry and padding for one tag polygon, raw in _regions and
  /// zone-projected in _projectedRegions; the two maps are filled independently. Every stored
  /// region depends on the tag polygon, so Reset replaces it and clears both maps.
  /// </summary>
  internal sealed class ForbiddenRegionCache
  {
    private IReadOnlyList<Point2D> _centeredTagPolygon;
    private readonly Dictionary<ForbiddenRegionCacheKey, IReadOnlyList<Point2D>> _regions = new();
    private readonly Dictionary<ForbiddenRegionCacheKey, ProjectedForbiddenRegion> _projectedRegions;

    internal ForbiddenRegionCache(IReadOnlyList<Point2D> centeredTagPolygon, int expectedEntries = 0)
    {
      _centeredTagPolygon = centeredTagPolygon;
      // Only the projected map is pre-sized with expectedEntries.
      _projectedRegions = new Dictionary<ForbiddenRegionCacheKey, ProjectedForbiddenRegion>(expectedEntries);
    }

    internal IReadOnlyList<Point2D> CenteredTagPolygon => _centeredTagPolygon;

    internal void Reset(IReadOnlyList<Point2D> centeredTagPolygon)
    {
      _centeredTagPolygon = centeredTagPolygon;
      _regions.Clear();
      _projectedRegions.Clear();
    }

    /// <summary>
    /// Builds without storing, so repeated calls repeat the hull work.
    /// </summary>
    internal IReadOnlyList<Point2D> Build(SpatialEntry entry, double paddingMm)
        => BuildForbiddenCenterRegion(entry, paddingMm, _centeredTagPolygon);

    internal IReadOnlyList<Point2D> GetOrBuild(SpatialEntry entry, double paddingMm)
    {
      var key = new ForbiddenRegionCacheKey(entry, paddingMm);
      if (_regions.TryGetValue(key, out var cached))
        return cached;

      cached = BuildForbiddenCenterRegion(entry, paddingMm, _centeredTagPolygon);
      _regions.Add(key, cached);
      return cached;
    }

    internal ProjectedForbiddenRegion GetOrBuildProjected(SpatialEntry entry, double paddingMm, IZone zone)
    {
      var key = new ForbiddenRegionCacheKey(entry, paddingMm);
      // The zone is not part of the key, so a key keeps the projection from the zone of its first
      // call until Reset.
      if (_projectedRegions.TryGetValue(key, out var cached))
        return cached;

      cached = ProjectForbiddenRegion(BuildForbiddenCenterRegion(entry, paddingMm, _centeredTagPolygon), zone);
      _projectedRegions.Add(key, cached);
      return cached;
    }
  }

  /// <summary>
  /// Key equality compares padding exactly and the entry by its own Equals, so paddings that differ
  /// only by rounding produce separate entries.
  /// </summary>
  private readonly record struct ForbiddenRegionCacheKey(SpatialEntry Entry, double PaddingMm);
  /// <summary>
  /// Region in zone coordinates, T along and D away, with the D extent precomputed so bands it
  /// cannot reach are skipped without slicing.
  /// </summary>
  internal readonly record struct ProjectedForbiddenRegion(IReadOnlyList<(double T, double D)> Vertices, double DMin, double DMax);

  /// <summary>
  /// Maps each hull vertex to zone-local (Along, Away) as (T, D) and records the D extent; fewer
  /// than three vertices give an empty region that callers skip.
  /// </summary>
  private static ProjectedForbiddenRegion ProjectForbiddenRegion(IReadOnlyList<Point2D> forbiddenRegion, IZone zone)
  {
    if (forbiddenRegion.Count < 3)
      return new ProjectedForbiddenRegion(Array.Empty<(double T, double D)>(), 0, 0);

    var vertices = new List<(double T, double D)>(forbiddenRegion.Count);
    for (var index = 0; index < forbiddenRegion.Count; index++)
    {
      var local = ZoneCoordinateProjection.ToLocalCoordinates(zone, forbiddenRegion[index]);
      vertices.Add((local.Along, local.Away));
    }

    var dMin = vertices[0].D;
    var dMax = dMin;
    for (var index = 1; index < vertices.Count && !double.IsNaN(dMin); index++)
    {
      var d = vertices[index].D;
      if (d < dMin || double.IsNaN(d))
        dMin = d;
    }

    for (var index = 1; index < vertices.Count; index++)
    {
      var d = vertices[index].D;
      if (d > dMax || double.IsNaN(dMax))
        dMax = d;
    }

    return new ProjectedForbiddenRegion(vertices, dMin, dMax);
  }

  /// <summary>
  /// Intersects the region outline with the line D = d: each crossing edge adds its crossing T, and
  /// an edge lying on the line adds both ends. For a convex region these span one interval from the
  /// smallest to the largest T, which is clamped to the center range; fewer than two crossings, or
  /// a clamped width within the epsilon, gives null. Example: rectangle T 10..20, D 0..4 at d = 2
  /// crosses at T 10 and 20, and center range [12, 30] clamps that to (12, 20).
  /// </summary>
  private static (double Lo, double Hi)? SliceForbiddenRegionAtBand(IReadOnlyList<(double T, double D)> forbiddenRegion, double d, double centerRangeLo, double centerRangeHi)
  {
    var crossings = new List<double>(4);
    for (var i = 0; i < forbiddenRegion.Count; i++)
    {
      var current = forbiddenRegion[i];
      var next = forbiddenRegion[(i + 1) % forbiddenRegion.Count];
      var dCurrent = current.D;
      var dNext = next.D;
      var tCurrent = current.T;
      var tNext = next.T;

      if (System.Math.Abs(dCurrent - d) <= ComparisonEpsilonMm && System.Math.Abs(dNext - d) <= ComparisonEpsilonMm)
      {
        crossings.Add(tCurrent);
        crossings.Add(tNext);
        continue;
      }

      var denominator = dNext - dCurrent;
      // Edges nearly parallel to the band are skipped to avoid dividing by a tiny span; their
      // endpoints are still reached by the adjoining edges, whose fraction is 0 or 1 there.
      if (System.Math.Abs(denominator) <= ComparisonEpsilonMm)
        continue;

      var fraction = (d - dCurrent) / denominator;
      // The slack at both ends keeps crossings at a vertex that rounding places just outside the
      // edge.
      if (fraction < -0.001 || fraction > 1.001)
        continue;

      var crossingT = tCurrent + ((tNext - tCurrent) * fraction);
      crossings.Add(crossingT);
    }

    if (crossings.Count < 2)
      return null;

    var lo = crossings.Min();
    var hi = crossings.Max();
    var clampedLo = System.Math.Max(lo, centerRangeLo);
    var clampedHi = System.Math.Min(hi, centerRangeHi);
    if (clampedHi <= clampedLo + ComparisonEpsilonMm)
      return null;

    return (clampedLo, clampedHi);
  }

  /// <summary>
  /// Monotone chain: after sorting by X then Y, a lower chain is built left to right and an upper
  /// chain right to left, popping while the last turn is not strictly left, so collinear and
  /// repeated points are dropped. Each chain's last point starts the other chain and is left out
  /// when joining. If all points coincide, the result holds two copies of that point, which later
  /// counts as degenerate. The result is a new list, so the cache can keep it while the chain
  /// buffers are reused.
  /// </summary>
  private static List<Point2D> ComputeConvexHull(IReadOnlyList<Point2D> points)
  {
    if (points.Count <= 1)
      return new List<Point2D>(points);

    var indexedPoints = SortByXThenY(points);
    var pointCount = points.Count;
    var lowerHull = LowerHullScratch ??= new List<Point2D>();
    lowerHull.Clear();
    for (var i = 0; i < pointCount; i++)
    {
      var point = indexedPoints[i].Point;
      while (lowerHull.Count >= 2 &&
             Cross(lowerHull[^1] - lowerHull[^2], point - lowerHull[^1]) <= 0)
      {
        lowerHull.RemoveAt(lowerHull.Count - 1);
      }

      lowerHull.Add(point);
    }

    var upperHull = UpperHullScratch ??= new List<Point2D>();
    upperHull.Clear();
    for (var i = pointCount - 1; i >= 0; i--)
    {
      var point = indexedPoints[i].Point;
      while (upperHull.Count >= 2 &&
             Cross(upperHull[^1] - upperHull[^2], point - upperHull[^1]) <= 0)
      {
        upperHull.RemoveAt(upperHull.Count - 1);
      }

      upperHull.Add(point);
    }

    var lowerCount = lowerHull.Count - 1;
    var upperCount = upperHull.Count - 1;
    var result = new List<Point2D>(lowerCount + upperCount);
    for (var i = 0; i < lowerCount; i++)
      result.Add(lowerHull[i]);
    for (var i = 0; i < upperCount; i++)
      result.Add(upperHull[i]);

    return result;
  }

  /// <summary>
  /// Pairs each point with its input index and sorts the first count slots of the shared buffer, so
  /// equal points keep input order; the array is overwritten by the next sort on this thread.
  /// </summary>
  private static (Point2D Point, int Index)[] SortByXThenY(IReadOnlyList<Point2D> points)
  {
    var count = points.Count;
    var indexedPoints = SortScratch;
    if (indexedPoints is null || indexedPoints.Length < count)
      SortScratch = indexedPoints = new (Point2D Point, int Index)[System.Math.Max(count, 2 * (indexedPoints?.Length ?? 0))];
    for (var i = 0; i < count; i++)
      indexedPoints[i] = (points[i], i);

    Array.Sort(indexedPoints, 0, count, Comparer<(Point2D Point, int Index)>.Create(CompareXThenYThenIndexDelegate));
    return indexedPoints;
  }

  // Function-name-to-delegate conversion allocates on every use; keep one static comparison delegate
  // for array sorting and one comparer instance for IComparer<T>-based sorting.
  private static readonly Comparison<(Point2D Point, int Index)> CompareXThenYThenIndexDelegate = CompareXThenYThenIndex;
  private static readonly IComparer<(Point2D Point, int Index)> XThenYThenIndex =
    Comparer<(Point2D Point, int Index)>.Create(CompareXThenYThenIndex);

  private static int CompareXThenYThenIndex((Point2D Point, int Index) a, (Point2D Point, int Index) b)
  {
    var xCompare = a.Point.X.CompareTo(b.Point.X);
    if (xCompare != 0)
      return xCompare;

    var yCompare = a.Point.Y.CompareTo(b.Point.Y);
    return yCompare != 0 ? yCompare : a.Index.CompareTo(b.Index);
  }

  /// <summary>
  /// Z component of the 2D cross product: positive when b turns left from a, zero when they are
  /// collinear.
  /// </summary>
  private static double Cross(Vector2D a, Vector2D b) => (a.X * b.Y) - (a.Y * b.X);
}
