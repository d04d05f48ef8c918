/*
 * Measures how occupied a placement zone is by rasterizing its region into square sample cells and
 * testing each cell against nearby spatial-index entries. EvaluateCore queries the index once,
 * buckets the hits per cell in a reusable broad-phase grid, then walks the cells. Each contained
 * cell counts toward an all-bands ratio, and cells within the scored depth also count toward the
 * scored ratio. The scored result comes back with a too-full-to-search flag taken from the
 * all-bands ratio. Every call reuses the scratch list and grid, so one evaluator must not run two
 * evaluations at once.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

public sealed class ZoneOccupancyEvaluator
{
    /// <summary>
    /// Side of a square sample cell in millimetres; ResolveScoredMaxD also uses it as the depth of
    /// one band.
    /// </summary>
    public const double DefaultRasterCellSizeMm = 50.0;

    /// <summary>
    /// Bands past this many are dropped from the scored ratio by ResolveScoredMaxD but still count
    /// toward the all-bands ratio.
    /// </summary>
    public const int ScoredOutsideBandCount = 4;

    /// <summary>
    /// The all-bands ratio must be strictly above this to flag a zone: 19 of 20 cells (0.95) is
    /// flagged, 18 of 20 (0.9) is not.
    /// </summary>
    public const double TooFullToSearchRatio = 0.9;

    private readonly SpatialIndex _spatialIndex;
    private readonly double _rasterCellSizeMm;
    private readonly List<SpatialEntry> _nearbyEntriesScratch = new();
    private readonly OccupancyBroadPhaseGrid _broadPhaseGrid = new();

    public ZoneOccupancyEvaluator(SpatialIndex spatialIndex, double rasterCellSizeMm = DefaultRasterCellSizeMm)
    {
        // A zero or negative size would break the ceiling division that sizes the grid.
        if (rasterCellSizeMm <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rasterCellSizeMm),
                $"{nameof(ZoneOccupancyEvaluator)}: rasterCellSizeMm must be positive, got {rasterCellSizeMm}.");
        }

        _spatialIndex = spatialIndex;
        _rasterCellSizeMm = rasterCellSizeMm;
    }

    public ZoneOccupancy Evaluate(IZone zone, ElementKey hostElementId)
    {
        return EvaluateCore(zone, hostElementId, sampleCells: null);
    }

    /// <summary>
    /// Returns only the cells that fed the scored ratio, each with its occupied flag; cells outside
    /// the zone or past the scored cutoff are not listed.
    /// </summary>
    public IReadOnlyList<ZoneSampleCell> GetSampleCells(IZone zone, ElementKey hostElementId)
    {
        var sampleCells = new List<ZoneSampleCell>();
        EvaluateCore(zone, hostElementId, sampleCells);
        return sampleCells;
    }

    private ZoneOccupancy EvaluateCore(
        IZone zone,
        ElementKey hostElementId,
        List<ZoneSampleCell>? sampleCells)
    {
        var region = zone.Region;
        // A degenerate region has no cells to sample, so it is reported fully occupied with an
        // all-bands ratio of 1.0. That also flags it too full unless the zone type is exempt.
        if (region.Width <= 0.0 || region.Height <= 0.0)
            return WithSearchVerdict(ZoneOccupancy.FullyOccupied, zone, allBandsOccupiedRatio: 1.0);

        var nearbyEntries = _nearbyEntriesScratch;
        // Clearing the shared list keeps entries from an earlier call out of this one.
        nearbyEntries.Clear();
        foreach (var entry in _spatialIndex.Query(region))
            nearbyEntries.Add(entry);

        // Ceiling division covers the whole region, and Max(1, …) keeps at least one cell. Width
        // 120 with 50 mm cells gives 3 columns, and the Min clip below makes the last one span 100
        // to 120.
        var cols = System.Math.Max(1, (int)System.Math.Ceiling(region.Width / _rasterCellSizeMm));
        var rows = System.Math.Max(1, (int)System.Math.Ceiling(region.Height / _rasterCellSizeMm));
        var broadPhaseGrid = _broadPhaseGrid;
        broadPhaseGrid.Fill(region, cols, rows, _rasterCellSizeMm, nearbyEntries);
        var scoredMaxD = ResolveScoredMaxD(zone);

        var totalSamples = 0;
        var occupiedSamples = 0;
        var allBandsTotalSamples = 0;
        var allBandsOccupiedSamples = 0;
        for (var col = 0; col < cols; col++)
        {
            var minX = region.MinX + (col * _rasterCellSizeMm);
            var maxX = System.Math.Min(region.MaxX, minX + _rasterCellSizeMm);

            for (var row = 0; row < rows; row++)
            {
                var minY = region.MinY + (row * _rasterCellSizeMm);
                var maxY = System.Math.Min(region.MaxY, minY + _rasterCellSizeMm);
                var sampleCell = new Rect2D(minX, minY, maxX, maxY);
                // Cells the zone does not report as contained are left out of both ratios.
                if (!zone.ContainsRect(sampleCell))
                    continue;

                // Every inside sample counts toward the all-bands ratio used
                // for the too-full-to-search verdict; only samples whose
                // center lies within the scored cutoff (centerDistance <=
                // scoredMaxD) count toward the scored occupancy.
                var occupied = IsSampleCellOccupied(
                    sampleCell,
                    broadPhaseGrid,
                    col,
                    row,
                    hostElementId,
                    zone.AllowOwnBodyOverlap);
                allBandsTotalSamples++;
                if (occupied)
                    allBandsOccupiedSamples++;

                var relativeCellCenter = sampleCell.Center - zone.Anchor;
                // This dot product projects the cell center's offset from the anchor onto the
                // secondary axis, giving its depth into the zone. For example, a center 175 mm
                // deep with scoredMaxD 150 counts only toward the all-bands ratio.
                var centerDistance = relativeCellCenter.DotProduct(zone.SecondaryAxisDirection);
                if (centerDistance > scoredMaxD)
                    continue;
                totalSamples++;

                if (occupied)
                    occupiedSamples++;
                sampleCells?.Add(new ZoneSampleCell(sampleCell, occupied));
            }
        }

        // With no scored cells the zone is treated as fully occupied instead of dividing by zero.
        var scored = totalSamples == 0
            ? ZoneOccupancy.FullyOccupied
            : ZoneOccupancy.FromRatio(
                (double)occupiedSamples / totalSamples,
                totalSamples,
                occupiedSamples);

        // No contained cells at all gives a ratio of 1.0, which is above the 0.9 threshold.
        var allBandsOccupiedRatio = allBandsTotalSamples == 0
            ? 1.0
            : (double)allBandsOccupiedSamples / allBandsTotalSamples;
        return WithSearchVerdict(scored, zone, allBandsOccupiedRatio);
    }

    /// <summary>
    /// Scored-samples cutoff: the deepest band whose center is kept for
    /// scoring, i.e. D_max minus the bands beyond the first
    /// <see cref="ScoredOutsideBandCount"/> (cell-size granularity). Zones
    /// that allow own-body overlap treat every band as scored.
    /// </summary>
    private static double ResolveScoredMaxD(IZone zone)
    {
        // Positive infinity means the centerDistance cutoff in EvaluateCore never skips a cell.
        if (zone.AllowOwnBodyOverlap)
            return double.PositiveInfinity;

        var bandCount = OutsideZoneBandCenterResolver.ResolveBandCount(zone);
        var outerBands = System.Math.Max(0, bandCount - ScoredOutsideBandCount);
        // Example: 6 bands leave 2 outer bands, so the cutoff is D_max minus 100 mm; with 4 or
        // fewer bands it is D_max itself. The step is the 50 mm default constant, not the instance
        // cell size.
        return zone.D_max - outerBands * DefaultRasterCellSizeMm;
    }

    private static ZoneOccupancy WithSearchVerdict(
        ZoneOccupancy scored,
        IZone zone,
        double allBandsOccupiedRatio)
    {
        // Duct-like inside zones and zones that allow a relaxed padding
        // retry are never flagged too full to search.
        var tooFullToSearch =
            allBandsOccupiedRatio > TooFullToSearchRatio
            && zone is not DuctLikeInsideZoneBase
            && !InsidePaddingFallback.AllowsRelaxedRetry(zone.TypeName);

        return scored with { IsTooFullToSearch = tooFullToSearch };
    }

    private static bool IsSampleCellOccupied(
        Rect2D sampleCell,
        OccupancyBroadPhaseGrid grid,
        int col,
        int row,
        ElementKey hostElementId,
        bool allowOwnBodyOverlap)
    {
        var entries = grid.Entries;
        // Only entries bucketed into this cell are tested, and the first intersecting entry that
        // is not skipped ends the scan.
        for (int i = grid.CellStart(col, row), end = grid.CellEnd(col, row); i < end; i++)
        {
            var entry = entries[i];
            if (EntryCollisionRules.ShouldSkipForHost(hostElementId, allowOwnBodyOverlap, entry))
                continue;

            if (!Intersects(sampleCell, entry))
                continue;

            return true;
        }

        return false;
    }

    private static bool Intersects(Rect2D sampleCell, SpatialEntry entry)
    {
        // A cheap bounding-box rejection runs before the exact oriented-box or polygon test.
        if (!sampleCell.Intersects(entry.BoundingBox))
            return false;

        if (entry.OrientedBox is { } orientedBox)
            return CollisionMath.Intersects(sampleCell, orientedBox);

        if (entry.ConvexPolygon is not null)
            return CollisionMath.Intersects(sampleCell, entry.ConvexPolygon);

        return sampleCell.Intersects(entry.BoundingBox);
    }

    /// <summary>
    /// Per-evaluator scratch for the raster broad phase.
    /// </summary>
    private sealed class OccupancyBroadPhaseGrid
    {
        private int _cols;
        /// <summary>
        /// Prefix-sum offsets: after Fill, the entries for cell k sit in Entries from
        /// _cellStarts[k] up to _cellStarts[k+1]. The array therefore has one more slot than there
        /// are cells.
        /// </summary>
        private int[] _cellStarts = Array.Empty<int>();
        private int[] _nextSlot = Array.Empty<int>();
        /// <summary>
        /// Each nearby entry's clamped cell range is computed once in the counting pass and reused
        /// in the placing pass, so both passes agree.
        /// </summary>
        private (int ColStart, int ColEnd, int RowStart, int RowEnd)[] _cellRanges =
            Array.Empty<(int, int, int, int)>();

        /// <summary>
        /// This array can be longer than the filled part because buffers only grow, so reads must
        /// stay within CellStart and CellEnd.
        /// </summary>
        public SpatialEntry[] Entries { get; private set; } = Array.Empty<SpatialEntry>();

        public void Fill(
            Rect2D region,
            int cols,
            int rows,
            double rasterCellSizeMm,
            IReadOnlyList<SpatialEntry> nearbyEntries)
        {
            // GetCellIndex lays cells out row by row, as row * cols + col.
            _cols = cols;

            var cellCount = cols * rows;
            EnsureLength(ref _cellStarts, cellCount + 1);
            // Counts go in at index + 1 so the prefix sum below turns them straight into start
            // offsets. Slots left over from a larger earlier grid must be zeroed first.
            Array.Clear(_cellStarts, 0, cellCount + 1);
            EnsureLength(ref _cellRanges, nearbyEntries.Count);
            var cellRanges = _cellRanges;
            for (var i = 0; i < nearbyEntries.Count; i++)
            {
                var bb = nearbyEntries[i].BoundingBox;
                var range = (
                    ColStart: ResolveStartIndex(bb.MinX, region.MinX, rasterCellSizeMm, cols),
                    ColEnd: ResolveEndIndex(bb.MaxX, region.MinX, rasterCellSizeMm, cols),
                    RowStart: ResolveStartIndex(bb.MinY, region.MinY, rasterCellSizeMm, rows),
                    RowEnd: ResolveEndIndex(bb.MaxY, region.MinY, rasterCellSizeMm, rows));
                cellRanges[i] = range;

                // An entry spanning several cells is added to each of them, so one entry can sit
                // in several buckets.
                for (var c = range.ColStart; c <= range.ColEnd; c++)
                {
                    for (var r = range.RowStart; r <= range.RowEnd; r++)
                        _cellStarts[GetCellIndex(c, r) + 1]++;
                }
            }

            // Example: counts [0,2,0,1] for three cells become [0,2,2,3]. Cell 1 then covers slots
            // 2 to 2 (empty), and 3 is the Entries length needed.
            for (var i = 0; i < cellCount; i++)
                _cellStarts[i + 1] += _cellStarts[i];

            var entries = Entries;
            EnsureLength(ref entries, _cellStarts[cellCount]);
            Entries = entries;
            EnsureLength(ref _nextSlot, cellCount);
            var nextSlot = _nextSlot;
            // The cursors start at each cell's offset and advance as entries are written, so each
            // bucket fills in nearbyEntries order.
            Array.Copy(_cellStarts, nextSlot, cellCount);
            for (var i = 0; i < nearbyEntries.Count; i++)
            {
                var range = cellRanges[i];
                for (var c = range.ColStart; c <= range.ColEnd; c++)
                {
                    for (var r = range.RowStart; r <= range.RowEnd; r++)
                        Entries[nextSlot[GetCellIndex(c, r)]++] = nearbyEntries[i];
                }
            }
        }

        private static void EnsureLength<T>(ref T[] array, int length)
        {
            // Growth at least doubles to limit reallocation; the new array starts empty, so
            // callers overwrite or clear what they use.
            if (array.Length < length)
                array = new T[System.Math.Max(length, array.Length * 2)];
        }

        public int CellStart(int col, int row) => _cellStarts[GetCellIndex(col, row)];

        public int CellEnd(int col, int row) => _cellStarts[GetCellIndex(col, row) + 1];

        private int GetCellIndex(int col, int row) => (row * _cols) + col;

        /// <summary>
        /// Floor maps a coordinate to the cell that contains it; clamping pins entries that reach
        /// outside the region to the edge cells.
        /// </summary>
        private static int ResolveStartIndex(double coordinate, double regionMin, double cellSizeMm, int cellCount) =>
            FrameworkCompatibility.Clamp((int)System.Math.Floor((coordinate - regionMin) / cellSizeMm), 0, cellCount - 1);

        /// <summary>
        /// Ceiling minus one keeps an edge lying exactly on a cell boundary out of the next cell.
        /// With 50 mm cells, offset 100 gives ceil(2) - 1 = 1, while offset 101 gives 2.
        /// </summary>
        private static int ResolveEndIndex(double coordinate, double regionMin, double cellSizeMm, int cellCount) =>
            FrameworkCompatibility.Clamp((int)System.Math.Ceiling((coordinate - regionMin) / cellSizeMm) - 1, 0, cellCount - 1);
    }
}
