/*
 * Indexes obstacle bounds on a uniform grid so that Query gathers candidates only from the cells
 * an area touches, then confirms each one with an exact rectangle test. The constructor maps every
 * obstacle to an inclusive range of cells. It uses a dense array of cells when the occupied extent
 * has at most 16,000,000 cells, and a dictionary of occupied cells otherwise. Obstacle indices for
 * all cells are stored in one flat array, addressed by per-cell start offsets. Query, TrySlot and
 * Slot all read the per-obstacle minimum cells, the mode flag and the slot layout that the
 * constructor fills once.
 */
namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Bounded uniform grid over obstacle bounds. The spatial index changes only the
/// candidate set; obstacle order and exact rectangle intersection remain the
/// deterministic source of truth at every call site.
/// </summary>
internal sealed class DimensionObstacleIndex
{
    private const double MaximumCellSpan = 1_000_000;
    private const long MaximumDenseCells = 16_000_000;

    /// <summary>
    /// An inverted range: loops from first to last run zero times, and the last-below-first test
    /// marks the rectangle as outside the grid.
    /// </summary>
    private static readonly (int FirstColumn, int FirstRow, int LastColumn, int LastRow) Empty = (0, 0, -1, -1);

    private readonly IReadOnlyList<DimensionAvoidanceObstacle> _obstacles;
    private readonly double _cellSize;
    private readonly int _minColumn;
    private readonly int _minRow;
    private readonly int _columns;
    private readonly int _rows;
    private readonly bool _dense;
    private readonly Dictionary<long, int>? _slots;
    private readonly int[] _start;
    private readonly int[] _entries;
    private readonly int[] _firstColumn;
    private readonly int[] _firstRow;

    public DimensionObstacleIndex(IReadOnlyList<DimensionAvoidanceObstacle> obstacles, double cellSize)
    {
        _obstacles = obstacles;
        _cellSize = cellSize;
        // Cell ranges are kept per obstacle because the two placement passes below walk them
        // again.
        var cells = new (int FirstColumn, int FirstRow, int LastColumn, int LastRow)[obstacles.Count];
        _firstColumn = new int[obstacles.Count];
        _firstRow = new int[obstacles.Count];
        var minColumn = int.MaxValue;
        var minRow = int.MaxValue;
        var maxColumn = int.MinValue;
        var maxRow = int.MinValue;

        for (var index = 0; index < obstacles.Count; index++)
        {
            cells[index] = Cells(obstacles[index].Bounds);
            var (FirstColumn, FirstRow, LastColumn, LastRow) = cells[index];
            // Query uses these minimum cells to pick the single cell where a pair is reported; an
            // excluded obstacle stores zeros here but occupies no cell.
            _firstColumn[index] = FirstColumn;
            _firstRow[index] = FirstRow;
            if (LastColumn < FirstColumn || LastRow < FirstRow)
                continue;
            minColumn = Math.Min(minColumn, FirstColumn);
            minRow = Math.Min(minRow, FirstRow);
            maxColumn = Math.Max(maxColumn, LastColumn);
            maxRow = Math.Max(maxRow, LastRow);
        }

        // Reached only when no obstacle had a usable range; _columns and _rows stay zero, so
        // TrySlot rejects every cell and Query adds nothing.
        if (minColumn > maxColumn)
        {
            _dense = true;
            _start = new int[2];
            _entries = [];
            return;
        }

        _minColumn = minColumn;
        _minRow = minRow;
        // The spans are widened to long so that the product below cannot overflow int.
        var columnSpan = (long)maxColumn - minColumn + 1;
        var rowSpan = (long)maxRow - minRow + 1;
        _dense = columnSpan * rowSpan <= MaximumDenseCells;
        int cellCount;
        if (_dense)
        {
            _columns = (int)columnSpan;
            _rows = (int)rowSpan;
            cellCount = _columns * _rows;
        }
        else
        {
            // Sparse mode numbers each occupied cell in first-visit order, giving slots 0 to
            // Count-1 for the offset array.
            _slots = [];
            for (var index = 0; index < cells.Length; index++)
            {
                var (firstColumn, firstRow, lastColumn, lastRow) = cells[index];
                for (var column = firstColumn; column <= lastColumn; column++)
                {
                    for (var row = firstRow; row <= lastRow; row++)
                    {
                        var key = Key(column, row);
                        if (!_slots.ContainsKey(key))
                            _slots.Add(key, _slots.Count);
                    }
                }
            }
            cellCount = _slots.Count;
        }

        // Each cell's count goes into the next position, so after the running sum start[s] to
        // start[s+1] bounds slot s; for example, counts 2, 0, 3 become offsets 0, 2, 2, 5.
        var start = new int[cellCount + 1];
        for (var index = 0; index < cells.Length; index++)
        {
            var (firstColumn, firstRow, lastColumn, lastRow) = cells[index];
            for (var column = firstColumn; column <= lastColumn; column++)
            {
                for (var row = firstRow; row <= lastRow; row++)
                    start[Slot(column, row) + 1]++;
            }
        }
        for (var index = 1; index < start.Length; index++)
            start[index] += start[index - 1];
        // A copy serves as the per-slot write cursor so that start stays intact; obstacles are
        // visited in index order, so each cell lists its obstacles in ascending index.
        var next = (int[])start.Clone();
        var entries = new int[start[^1]];
        for (var index = 0; index < cells.Length; index++)
        {
            var (firstColumn, firstRow, lastColumn, lastRow) = cells[index];
            for (var column = firstColumn; column <= lastColumn; column++)
            {
                for (var row = firstRow; row <= lastRow; row++)
                    entries[next[Slot(column, row)]++] = index;
            }
        }
        _start = start;
        _entries = entries;
    }

    /// <summary>
    /// Reports each distinct obstacle exactly once in input order. Occupied
    /// cells of both rectangles intersect, so anchoring a pair at the cell
    /// where their two minimums overlap eliminates duplicates without a set.
    /// </summary>
    public void Query(Placement.Math.Rect2D area, List<int> found)
    {
        // An area with non-finite bounds, or one covering more than 1,000,000 cells, yields the
        // empty range and returns without adding anything; results are appended to found, which is
        // not cleared.
        var cells = Cells(area);
        var queryFirstColumn = cells.FirstColumn;
        var queryFirstRow = cells.FirstRow;
        var queryLastColumn = cells.LastColumn;
        var queryLastRow = cells.LastRow;
        if (queryLastColumn < queryFirstColumn || queryLastRow < queryFirstRow)
            return;
        for (var column = queryFirstColumn; column <= queryLastColumn; column++)
        {
            for (var row = queryFirstRow; row <= queryLastRow; row++)
            {
                if (!TrySlot(column, row, out var slot))
                    continue;
                for (var i = _start[slot]; i < _start[slot + 1]; i++)
                {
                    var obstacleIndex = _entries[i];
                    // When the two ranges overlap, both contain the cell built from the larger
                    // first column and the larger first row, so an obstacle passes this check at
                    // exactly one visited cell; for example, an obstacle from column 2 and a query
                    // from column 4 are paired at column 4.
                    if (column != Math.Max(_firstColumn[obstacleIndex], queryFirstColumn) ||
                        row != Math.Max(_firstRow[obstacleIndex], queryFirstRow))
                        continue;
                    // The grid only narrows the candidates, and sharing a cell does not mean the
                    // rectangles touch, so the exact bounds test still decides.
                    if (_obstacles[obstacleIndex].Bounds.Intersects(area))
                        found.Add(obstacleIndex);
                }
            }
        }
    }

    // Floor division stays compatible with the exact rectangle predicate at cell
    // boundaries, including negative plan coordinates.
    private (int FirstColumn, int FirstRow, int LastColumn, int LastRow) Cells(Placement.Math.Rect2D rect)
    {
        // Non-finite coordinates cannot be floored to a cell, so such rectangles get the empty
        // range and are never reported by Query.
        if (!IsFinite(rect.MinX) || !IsFinite(rect.MinY) || !IsFinite(rect.MaxX) || !IsFinite(rect.MaxY))
            return Empty;
        // With cell size 100, MinX -50 floors to column -1 and MaxX 250 floors to column 2, so the
        // range is -1 through 2 inclusive.
        var firstColumn = (int)Math.Floor(rect.MinX / _cellSize);
        var firstRow = (int)Math.Floor(rect.MinY / _cellSize);
        var lastColumn = (int)Math.Floor(rect.MaxX / _cellSize);
        var lastRow = (int)Math.Floor(rect.MaxY / _cellSize);
        // Rectangles covering too many cells are left out of the grid.
        if (((double)lastColumn - firstColumn + 1) * ((double)lastRow - firstRow + 1) > MaximumCellSpan)
            return Empty;
        return (firstColumn, firstRow, lastColumn, lastRow);
    }

    private bool TrySlot(int column, int row, out int slot)
    {
        if (_dense)
        {
            var columnOffset = column - _minColumn;
            var rowOffset = row - _minRow;
            // Dense slots are column-major: with _minColumn -1, _minRow 0 and 3 rows, cell (1, 2)
            // gives 2 * 3 + 2 = 8. The slot is computed before the bounds check but is only
            // meaningful when the method returns true.
            slot = columnOffset * _rows + rowOffset;
            return columnOffset >= 0 && columnOffset < _columns && rowOffset >= 0 && rowOffset < _rows;
        }
        return _slots!.TryGetValue(Key(column, row), out slot);
    }

    /// <summary>
    /// Unlike TrySlot, this assumes the cell exists; the constructor calls it only for cells inside
    /// some obstacle's range, and those cells are within the dense extent or already keyed in the
    /// dictionary.
    /// </summary>
    private int Slot(int column, int row)
        => _dense ? (column - _minColumn) * _rows + (row - _minRow) : _slots![Key(column, row)];

    /// <summary>
    /// The column fills the high 32 bits; the row is cast to uint first, so a negative row such as
    /// -1 fills only the low 32 bits instead of sign-extending over the column.
    /// </summary>
    private static long Key(int column, int row) => ((long)column << 32) | (uint)row;

    /// <summary>
    /// Returns false for NaN and for both infinities.
    /// </summary>
    internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
