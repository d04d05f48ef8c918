/*
 * Keeps uniform grids of square cells over 2D plan geometry so placement code can find which
 * stored shapes overlap a rectangle. Each shape becomes a SpatialEntry with an integer id taken
 * from one shared list, and that id is written into every cell its bounding box covers. Host
 * geometry goes only into the main grid, while tags and their leader and text pieces go into both
 * the main grid and a separate annotation grid. Queries walk the covered cells, use visit stamps
 * so an entry spanning several cells is reported once, and then test bounding-box overlap. Placed
 * tags are also tracked by element and by candidate id, so inserting a tag again replaces its old
 * entries, and every tag change drops the cached sorted tag list.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public class SpatialIndex
{
    /// <summary>
    /// Limits how many cells one rectangle may cover; above this limit GetGridBounds returns
    /// EmptyGridBounds, so no cells are visited.
    /// </summary>
    private const double MaxQueryCellSpan = 1_000_000;
    /// <summary>
    /// Max is below min here, so every nested column/row loop over these bounds runs zero times.
    /// </summary>
    private static readonly (int MinColumn, int MinRow, int MaxColumn, int MaxRow) EmptyGridBounds = (0, 0, -1, -1);

    /// <summary>
    /// Maps each occupied cell key to a slot index in a growable array; each slot owns a growable
    /// array of entry ids plus a live count, and only the first Count items of that array are
    /// meaningful.
    /// </summary>
    private sealed class CellGrid
    {
        /// <summary>
        /// Starting size of a new cell's id array; Add doubles it whenever it fills, giving 4, 8,
        /// 16, and so on.
        /// </summary>
        private const int FirstCellCapacity = 4;
        private readonly Dictionary<(int col, int row), int> _slotByCell = new();
        private CellSlot[] _slots = new CellSlot[64];
        private int _slotCount;

        public int CellCount => _slotByCell.Count;

        /// <summary>
        /// Returns the slot's own backing array rather than a copy, so callers must read only the
        /// first count items, because the array can be longer.
        /// </summary>
        public bool TryGetCell(
            (int col, int row) cell,
            out StoredEntry[] entries,
            out int count)
        {
            if (_slotByCell.TryGetValue(cell, out var slotIndex))
            {
                entries = _slots[slotIndex].Entries;
                count = _slots[slotIndex].Count;
                return true;
            }

            entries = Array.Empty<StoredEntry>();
            count = 0;
            return false;
        }

        /// <summary>
        /// Yields cells in dictionary enumeration order, which has no defined order.
        /// </summary>
        public IEnumerable<((int Col, int Row) Key, StoredEntry[] Entries, int Count)> Cells()
        {
            foreach (var (cell, slotIndex) in _slotByCell)
            {
                yield return (cell, _slots[slotIndex].Entries, _slots[slotIndex].Count);
            }
        }

        /// <summary>
        /// Creates the slot the first time a cell is used; it does not check for duplicates, so
        /// adding the same id to a cell twice stores it twice.
        /// </summary>
        public void Add((int col, int row) cell, StoredEntry stored)
        {
            if (!_slotByCell.TryGetValue(cell, out var slotIndex))
            {
                if (_slotCount == _slots.Length)
                {
                    Array.Resize(ref _slots, _slots.Length * 2);
                }

                slotIndex = _slotCount++;
                _slots[slotIndex] = new CellSlot
                {
                    Entries = new StoredEntry[FirstCellCapacity]
                };
                _slotByCell[cell] = slotIndex;
            }

            // The slot is a struct, so it must be edited through a ref; editing a copy would lose
            // both the new Count and any resized array.
            ref var slot = ref _slots[slotIndex];
            if (slot.Count == slot.Entries.Length)
            {
                Array.Resize(ref slot.Entries, slot.Entries.Length * 2);
            }
            slot.Entries[slot.Count++] = stored;
        }

        /// <summary>
        /// Compacts the cell in place, keeping entries that are not annotations or that belong to
        /// another candidate. The list is indexed by stored id. Example: ids [tag c1, host, leader
        /// c1] with candidate c1 keep only the host entry, so write ends at 1.
        /// </summary>
        public void RemoveTagAnnotations(
            (int col, int row) cell,
            string candidateId,
            IReadOnlyList<SpatialEntry> entries)
        {
            if (!_slotByCell.TryGetValue(cell, out var slotIndex))
            {
                return;
            }

            ref var slot = ref _slots[slotIndex];
            var write = 0;
            for (var read = 0; read < slot.Count; read++)
            {
                var entry = entries[slot.Entries[read].Id];
                if (!entry.IsAnnotation
                    || !string.Equals(entry.TagCandidateId, candidateId, StringComparison.Ordinal))
                {
                    slot.Entries[write++] = slot.Entries[read];
                }
            }
            // Zeroes the leftover tail so the array holds no ids beyond the new count.
            Array.Clear(slot.Entries, write, slot.Count - write);
            slot.Count = write;

            // An emptied cell is dropped from the map, so TryGetCell, Cells and CellCount no
            // longer see it.
            if (write == 0)
            {
                _slotByCell.Remove(cell);
                slot.Entries = Array.Empty<StoredEntry>();
            }
        }

        /// <summary>
        /// Forgets every cell key and resets the slots in use; the slot array keeps its grown
        /// length.
        /// </summary>
        public void Clear()
        {
            _slotByCell.Clear();
            Array.Clear(_slots, 0, _slotCount);
            _slotCount = 0;
        }

        /// <summary>
        /// Slots sit inline in the slot array as structs, which is why Add and RemoveTagAnnotations
        /// use ref locals to change them.
        /// </summary>
        private struct CellSlot
        {
            public StoredEntry[] Entries;
            public int Count;
        }
    }

    private readonly CellGrid _grid = new();
    private readonly CellGrid _annotationGrid = new();
    /// <summary>
    /// Equal SpatialEntry values, by that type's own equality, share one id, and the id is the
    /// entry's position in _entries. Entries stay in these two collections until Clear, even after
    /// their tag is removed from the grids.
    /// </summary>
    private readonly Dictionary<SpatialEntry, int> _entryIds = new();
    private readonly List<SpatialEntry> _entries = new();
    private readonly double _cellSize;
    /// <summary>
    /// _visitStamps holds, per entry id, the stamp of the last shared query that reported it.
    /// _visitStamp is the current stamp. _openVisits counts queries still in progress, including
    /// lazy enumerators that have not finished.
    /// </summary>
    private int[] _visitStamps = new int[256];
    private int _visitStamp;
    private int _openVisits;
    private readonly Dictionary<ElementKey, List<PlacedTag>> _tagsByElement = new();
    private readonly Dictionary<string, PlacedTag> _tagsByCandidateId = new(StringComparer.Ordinal);
    /// <summary>
    /// Cache for GetTagEntries; it is set to null on every tag insert, tag removal and Clear.
    /// </summary>
    private IReadOnlyList<SpatialEntry>? _tagEntriesSnapshot;

    private readonly struct StoredEntry(int id)
    {
        public int Id { get; } = id;
    }

    /// <summary>
    /// The cell size uses the same units as the inserted coordinates; each cell is a
    /// cellSize-by-cellSize square.
    /// </summary>
    public SpatialIndex(double cellSize = 300.0)
    {
        _cellSize = cellSize;
    }

    /// <summary>
    /// The grid is keyed by the OBB's axis-aligned box, and the OBB itself is kept on the entry for
    /// exact tests later.
    /// </summary>
    public void Insert(OBB obb, ElementKey elementId, SpatialEntryKind kind = SpatialEntryKind.HostBody)
    {
        var aabb = obb.ToAABB();
        var entry = new SpatialEntry(aabb, elementId, obb, Kind: kind);
        InsertIntoGrid(_grid, aabb, entry);
    }

    /// <summary>
    /// ComputeAABB reads polygon[0], so an empty array throws IndexOutOfRangeException here.
    /// </summary>
    public void Insert(Point2D[] convexPolygon, ElementKey elementId, SpatialEntryKind kind = SpatialEntryKind.HostBody)
    {
        var aabb = ComputeAABB(convexPolygon);
        var entry = new SpatialEntry(aabb, elementId, null, convexPolygon, kind);
        InsertIntoGrid(_grid, aabb, entry);
    }

    public void InsertSymbolicGraphics(SymbolicPlanGraphics graphics, ElementKey elementId)
    {
        // A part's own symbol is real, visible geometry: a line collides by its
        // stroked rectangle and a fill by its polygon.
        foreach (var line in graphics.Lines)
        {
            Insert(OBB.FromLineAndWidth(line.Start, line.End, line.ThicknessMm),
                elementId, SpatialEntryKind.HostFeature);
        }

        foreach (var fill in graphics.Fills)
        {
            Insert(fill, elementId, SpatialEntryKind.HostFeature);
        }
    }

    public void Insert(Rect2D bbox, ElementKey elementId, SpatialEntryKind kind = SpatialEntryKind.HostBody)
    {
        var entry = new SpatialEntry(bbox, elementId, null, Kind: kind);
        InsertIntoGrid(_grid, bbox, entry);
    }

    public IEnumerable<SpatialEntry> Query(Rect2D area)
    {
        return QueryGrid(_grid, area);
    }

    /// <summary>
    /// Fills the caller's list, clearing it first, instead of returning a lazy enumerator.
    /// </summary>
    internal void QueryInto(Rect2D area, List<SpatialEntry> results)
    {
        QueryGridInto(_grid, area, results);
    }

    internal void QueryAnnotationsInto(Rect2D area, List<SpatialEntry> results)
    {
        QueryGridInto(_annotationGrid, area, results);
    }

    /// <summary>
    /// Reports every entry whose bounding box overlaps the area, once each, no matter how many
    /// covered cells hold it. Only bounding boxes are compared here, not the stored OBB or polygon.
    /// </summary>
    private void QueryGridInto(CellGrid grid, Rect2D area, List<SpatialEntry> results)
    {
        results.Clear();
        var (minCol, minRow, maxCol, maxRow) = GetGridBounds(area);
        // BeginVisit raises _openVisits, and the finally block lowers it again even if the loop
        // throws.
        var privateVisits = BeginVisit(out var stamp);
        try
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                for (var row = minRow; row <= maxRow; row++)
                {
                    if (grid.TryGetCell((col, row), out var cellEntries, out var count))
                    {
                        for (var i = 0; i < count; i++)
                        {
                            var stored = cellEntries[i];
                            if (FirstVisit(stored.Id, stamp, privateVisits)
                                && _entries[stored.Id].BoundingBox.Intersects(area))
                            {
                                results.Add(_entries[stored.Id]);
                            }
                        }
                    }
                }
            }
        }
        finally { _openVisits--; }
    }

    /// <summary>
    /// As an iterator, this calls BeginVisit on the first MoveNext, not when QueryGrid is called.
    /// _openVisits stays raised until enumeration ends or the enumerator is disposed, and the
    /// finally block runs at that point.
    /// </summary>
    private IEnumerable<SpatialEntry> QueryGrid(CellGrid grid, Rect2D area)
    {
        var (minCol, minRow, maxCol, maxRow) = GetGridBounds(area);
        HashSet<int>? privateVisits = null;
        try
        {
            privateVisits = BeginVisit(out var stamp);
            for (var col = minCol; col <= maxCol; col++)
            {
                for (var row = minRow; row <= maxRow; row++)
                {
                    if (grid.TryGetCell((col, row), out var cellEntries, out var count))
                    {
                        for (var i = 0; i < count; i++)
                        {
                            var stored = cellEntries[i];
                            if (FirstVisit(stored.Id, stamp, privateVisits)
                                && _entries[stored.Id].BoundingBox.Intersects(area))
                            {
                                yield return _entries[stored.Id];
                            }
                        }
                    }
                }
            }
        }
        finally { _openVisits--; }
    }

    /// <summary>
    /// Only a query started while no other is open uses the shared stamp array. A nested one, for
    /// example a QueryInto call made while a QueryGrid enumeration is still open, gets a private
    /// HashSet and stamp 0, so it cannot overwrite the outer query's marks.
    /// </summary>
    private HashSet<int>? BeginVisit(out int stamp)
    {
        _openVisits++;
        if (_openVisits > 1)
        {
            stamp = 0;
            return new HashSet<int>();
        }

        // Stamps start at 1 because 0 is the array's default value, so an id never visited must
        // not look visited.
        var nextStamp = ++_visitStamp;
        // When the counter reaches int.MaxValue, all marks are cleared and counting restarts at 1,
        // so no old mark can equal a new stamp.
        if (nextStamp == int.MaxValue)
        {
            Array.Clear(_visitStamps, 0, _visitStamps.Length);
            _visitStamp = 1;
        }

        stamp = _visitStamp;
        return null;
    }

    private bool FirstVisit(int id, int stamp, HashSet<int>? privateVisits)
    {
        if (privateVisits != null)
        {
            return privateVisits.Add(id);
        }

        // Grows on demand to whichever is larger: id+1 or double the length. Example: with length
        // 256 and id 300, the new length is 512.
        if (id >= _visitStamps.Length)
        {
            Array.Resize(ref _visitStamps, System.Math.Max(id + 1, _visitStamps.Length * 2));
        }
        if (_visitStamps[id] == stamp)
        {
            return false;
        }

        _visitStamps[id] = stamp;
        return true;
    }

    public int GetGridCellCount() => _grid.CellCount;

    /// <summary>
    /// Counts stored references in the main grid, so one entry covering 4 cells adds 4.
    /// </summary>
    public int GetStoredEntryCount()
    {
        var count = 0;
        foreach (var (_, _, cellCount) in _grid.Cells())
        {
            count += cellCount;
        }
        return count;
    }

    /// <summary>
    /// Collects entries from the main grid only; the order of the returned list follows the HashSet
    /// and is unspecified.
    /// </summary>
    public IReadOnlyList<SpatialEntry> GetUniqueEntries()
    {
        var unique = new HashSet<SpatialEntry>();
        foreach (var (_, entries, count) in _grid.Cells())
        {
            for (var i = 0; i < count; i++) unique.Add(_entries[entries[i].Id]);
        }
        return unique.ToList();
    }

    public void InsertTag(PlacedTag tag)
    {
        // Removes any tag already stored under the same candidate id, so inserting again replaces
        // it instead of leaving stale cells behind.
        RemoveTag(tag);

        var footprint = tag.Footprint;
        var aabb = footprint.Envelope;
        var elementId = tag.ElementId;

        // The envelope chooses the cells, and ExactBox is kept on the entry for exact collision
        // tests.
        var tagEntry = new SpatialEntry(
            aabb,
            elementId,
            footprint.ExactBox,
            Kind: SpatialEntryKind.Tag,
            TagCandidateId: tag.CandidateId,
            TagElementId: tag.TagElementId
        );

        InsertIntoGrid(_grid, aabb, tagEntry);
        InsertIntoGrid(_annotationGrid, aabb, tagEntry);

        foreach (var leaderEntry in LeaderEntries(tag))
        {
            InsertIntoGrid(_grid, leaderEntry.BoundingBox, leaderEntry);
            InsertIntoGrid(_annotationGrid, leaderEntry.BoundingBox, leaderEntry);
        }
        _tagEntriesSnapshot = null;

        if (!_tagsByElement.TryGetValue(elementId, out var list))
        {
            list = new List<PlacedTag>();
            _tagsByElement[elementId] = list;
        }

        list.Add(tag);
        // A later tag with the same candidate id overwrites this map entry.
        _tagsByCandidateId[tag.CandidateId] = tag;
    }

    /// <summary>
    /// Builds the extra collision entries for a tag: drawn leader boxes as Leader, drawn text boxes
    /// as Tag, and each leader segment as a thin OBB. RemoveTag calls this again on the stored tag,
    /// so the result must depend only on the tag's data for removal to reach the same cells.
    /// </summary>
    private static IEnumerable<SpatialEntry> LeaderEntries(PlacedTag tag)
    {
        foreach (var box in tag.DrawnLeaderBoxes)
        {
            yield return new SpatialEntry(
                box.ToAABB(),
                tag.ElementId,
                box,
                Kind: SpatialEntryKind.Leader,
                TagCandidateId: tag.CandidateId,
                TagElementId: tag.TagElementId);
        }

        foreach (var box in tag.DrawnTextBoxes)
        {
            yield return new SpatialEntry(
                box.ToAABB(),
                tag.ElementId,
                box,
                Kind: SpatialEntryKind.Tag,
                TagCandidateId: tag.CandidateId,
                TagElementId: tag.TagElementId);
        }

        foreach (var segment in LeaderSegments(tag))
        {
            var delta = segment.End - segment.Start;
            var length = delta.Length;
            // A segment of 0.01 or shorter is skipped, since dividing by its near-zero length
            // would give an unusable direction.
            if (length <= 0.01)
            {
                continue;
            }

            var localX = delta / length;
            var localY = localX.Rotate90CCW();
            // Example: segment (0,0)→(10,0) gives centre (5,0), axis (1,0), ExtentX 5, and
            // half-width 0.01.
            var segmentBox = new OBB(
                segment.Start + (delta * 0.5),
                localX,
                localY,
                ExtentX: length * 0.5,
                ExtentY: 0.01);

            yield return new SpatialEntry(
                segmentBox.ToAABB(),
                tag.ElementId,
                segmentBox,
                Kind: SpatialEntryKind.Leader,
                TagCandidateId: tag.CandidateId,
                TagElementId: tag.TagElementId);
        }
    }

    /// <summary>
    /// Yields the tag's existing segments first, then the polyline start→(elbow)→touch, which is
    /// one or two segments. It stops after the existing ones if there is no leader or an endpoint
    /// is missing.
    /// </summary>
    private static IEnumerable<LeaderSegment2D> LeaderSegments(PlacedTag tag)
    {
        foreach (var segment in tag.ExistingLeaderSegments)
        {
            yield return segment;
        }

        if (!tag.HasLeader || tag.LeaderStartPoint == null || tag.LeaderTouchPoint == null)
        {
            yield break;
        }

        var start = tag.LeaderStartPoint.Value;
        var touch = tag.LeaderTouchPoint.Value;
        var points = tag.LeaderElbowPoint == null
            ? new[] { start, touch }
            : new[] { start, tag.LeaderElbowPoint.Value, touch };

        for (var i = 0; i + 1 < points.Length; i++)
        {
            yield return new LeaderSegment2D(points[i], points[i + 1]);
        }
    }

    /// <summary>
    /// Looks the tag up by candidate id and uses the stored copy, not the argument, for footprint
    /// and leaders, so it clears the cells that version actually occupied. It returns false when
    /// the candidate id is unknown.
    /// </summary>
    public bool RemoveTag(PlacedTag tag)
    {
        if (!_tagsByCandidateId.TryGetValue(tag.CandidateId, out var removed))
        {
            return false;
        }
        _tagsByCandidateId.Remove(tag.CandidateId);

        var aabb = removed.Footprint.Envelope;
        var elementId = removed.ElementId;

        if (_tagsByElement.TryGetValue(elementId, out var list))
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (string.Equals(list[i].CandidateId, tag.CandidateId, StringComparison.Ordinal))
                {
                    list.RemoveAt(i);
                }
            }

            if (list.Count == 0)
            {
                _tagsByElement.Remove(elementId);
            }
        }

        // Only annotation entries with this candidate id are removed, so host geometry in the same
        // cells is kept.
        RemoveMatchingTagEntries(_grid, aabb, tag.CandidateId);
        RemoveMatchingTagEntries(_annotationGrid, aabb, tag.CandidateId);
        foreach (var leaderEntry in LeaderEntries(removed))
        {
            RemoveMatchingTagEntries(_grid, leaderEntry.BoundingBox, tag.CandidateId);
            RemoveMatchingTagEntries(_annotationGrid, leaderEntry.BoundingBox, tag.CandidateId);
        }
        _tagEntriesSnapshot = null;
        return true;
    }

    private void RemoveMatchingTagEntries(CellGrid grid, Rect2D tagRect, string candidateId)
    {
        var (minCol, minRow, maxCol, maxRow) = GetGridBounds(tagRect);

        for (var col = minCol; col <= maxCol; col++)
        {
            for (var row = minRow; row <= maxRow; row++)
            {
                grid.RemoveTagAnnotations((col, row), candidateId, _entries);
            }
        }
    }

    /// <summary>
    /// Checks only Tag-kind entries in the annotation grid, which covers footprints and text boxes,
    /// with an exact collision test and zero margin. The first hit returns early, and the finally
    /// block still lowers _openVisits.
    /// </summary>
    public bool AnyTagIntersects(Rect2D area)
    {
        var (minCol, minRow, maxCol, maxRow) = GetGridBounds(area);
        var privateVisits = BeginVisit(out var stamp);
        try
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                for (var row = minRow; row <= maxRow; row++)
                {
                    if (_annotationGrid.TryGetCell((col, row), out var cellEntries, out var count))
                    {
                        for (var i = 0; i < count; i++)
                        {
                            var stored = cellEntries[i];
                            if (_entries[stored.Id].Kind == SpatialEntryKind.Tag
                                && FirstVisit(stored.Id, stamp, privateVisits)
                                && SpatialEntryCollision.Intersects(TagFootprint2D.AxisAligned(area), _entries[stored.Id], 0.0))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        finally { _openVisits--; }

        return false;
    }

    /// <summary>
    /// Lazy like QueryAnnotations: nothing is searched until it is enumerated.
    /// </summary>
    public IEnumerable<SpatialEntry> QueryTags(Rect2D area)
    {
        return QueryAnnotations(area).Where(entry => entry.Kind == SpatialEntryKind.Tag);
    }

    public IEnumerable<SpatialEntry> QueryAnnotations(Rect2D area)
    {
        return QueryGrid(_annotationGrid, area);
    }

    /// <summary>
    /// Counts distinct candidate ids, not grid entries.
    /// </summary>
    public int GetTagCount() => _tagsByCandidateId.Count;

    public IReadOnlyList<SpatialEntry> GetTagEntries()
    {
        if (_tagEntriesSnapshot != null)
        {
            return _tagEntriesSnapshot;
        }

        var unique = new HashSet<SpatialEntry>();
        foreach (var (_, entries, count) in _annotationGrid.Cells())
        {
            for (var i = 0; i < count; i++)
            {
                var entry = _entries[entries[i].Id];
                if (entry.Kind == SpatialEntryKind.Tag)
                {
                    unique.Add(entry);
                }
            }
        }

        // Sorts by candidate id, tag element, element, MinX and MinY so the order does not depend
        // on HashSet order. A null candidate id sorts as an empty string.
        _tagEntriesSnapshot = unique
            .OrderBy(entry => entry.TagCandidateId ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(entry => entry.TagElementId ?? ElementKey.None)
            .ThenBy(entry => entry.ElementId)
            .ThenBy(entry => entry.BoundingBox.MinX)
            .ThenBy(entry => entry.BoundingBox.MinY)
            .ToArray();
        return _tagEntriesSnapshot;
    }

    /// <summary>
    /// Returns the live stored list, which later inserts and removals change; an unknown element
    /// gets a new empty list.
    /// </summary>
    public IReadOnlyList<PlacedTag> GetTagsForElement(ElementKey elementId)
    {
        if (_tagsByElement.TryGetValue(elementId, out var list))
        {
            return list;
        }

        return new List<PlacedTag>();
    }

    /// <summary>
    /// _visitStamp is not reset, so later queries still get a stamp higher than any mark left in
    /// _visitStamps.
    /// </summary>
    public void Clear()
    {
        _grid.Clear();
        _annotationGrid.Clear();
        _tagsByElement.Clear();
        _tagsByCandidateId.Clear();
        _tagEntriesSnapshot = null;
        _entryIds.Clear();
        _entries.Clear();
    }

    /// <summary>
    /// Rebuilds each cell's rectangle from its key. Example: with cellSize 300, cell (-1,2) spans x
    /// -300..0 and y 600..900. The count is stored references.
    /// </summary>
    public IReadOnlyList<GridCell> GetGridCells()
    {
        var result = new List<GridCell>(_grid.CellCount);

        foreach (var ((col, row), _, count) in _grid.Cells())
        {
            var minX = col * _cellSize;
            var minY = row * _cellSize;
            var maxX = minX + _cellSize;
            var maxY = minY + _cellSize;

            result.Add(new GridCell(new Rect2D(minX, minY, maxX, maxY), count));
        }

        return result;
    }

    /// <summary>
    /// Floor maps negative coordinates to the right cell, and a coordinate exactly on a boundary
    /// falls into the higher cell. Example: with cellSize 300, MinX -10 gives column -1 and MaxX
    /// 600 gives column 2. A rectangle with min above max yields no cells.
    /// </summary>
    private (int MinColumn, int MinRow, int MaxColumn, int MaxRow) GetGridBounds(Rect2D rect)
    {
        if (!IsFinite(rect))
        {
            return EmptyGridBounds;
        }

        var minColumn = (int)System.Math.Floor(rect.MinX / _cellSize);
        var minRow = (int)System.Math.Floor(rect.MinY / _cellSize);
        var maxColumn = (int)System.Math.Floor(rect.MaxX / _cellSize);
        var maxRow = (int)System.Math.Floor(rect.MaxY / _cellSize);

        // Finite double coordinates can still represent astronomically many cells.
        // Treat that pathological input as empty instead of exhausting memory.
        var spanX = (double)maxColumn - minColumn + 1;
        var spanY = (double)maxRow - minRow + 1;
        if (spanX * spanY > MaxQueryCellSpan)
        {
            return EmptyGridBounds;
        }

        return (minColumn, minRow, maxColumn, maxRow);
    }

    private static bool IsFinite(Rect2D rect)
    {
        return !double.IsNaN(rect.MinX)
            && !double.IsInfinity(rect.MinX)
            && !double.IsNaN(rect.MinY)
            && !double.IsInfinity(rect.MinY)
            && !double.IsNaN(rect.MaxX)
            && !double.IsInfinity(rect.MaxX)
            && !double.IsNaN(rect.MaxY)
            && !double.IsInfinity(rect.MaxY);
    }

    /// <summary>
    /// The entry gets an id even when its bounds cover no cells. Inserting an equal entry into the
    /// second grid reuses the same id, which is how both grids point at the same entry.
    /// </summary>
    private void InsertIntoGrid(CellGrid grid, Rect2D bounds, SpatialEntry entry)
    {
        var (minCol, minRow, maxCol, maxRow) = GetGridBounds(bounds);

        if (!_entryIds.TryGetValue(entry, out var entryId))
        {
            entryId = _entryIds.Count;
            _entryIds[entry] = entryId;
            _entries.Add(entry);
        }

        var stored = new StoredEntry(entryId);
        for (var col = minCol; col <= maxCol; col++)
        {
            for (var row = minRow; row <= maxRow; row++)
            {
                grid.Add((col, row), stored);
            }
        }
    }

    /// <summary>
    /// Returns the polygon's axis-aligned bounds by scanning every vertex once.
    /// </summary>
    private static Rect2D ComputeAABB(Point2D[] polygon)
    {
        var minX = polygon[0].X;
        var minY = polygon[0].Y;
        var maxX = polygon[0].X;
        var maxY = polygon[0].Y;

        for (var i = 1; i < polygon.Length; i++)
        {
            if (polygon[i].X < minX) minX = polygon[i].X;
            if (polygon[i].X > maxX) maxX = polygon[i].X;
            if (polygon[i].Y < minY) minY = polygon[i].Y;
            if (polygon[i].Y > maxY) maxY = polygon[i].Y;
        }

        return new Rect2D(minX, minY, maxX, maxY);
    }
}
