using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement.Secondary;

using Math = System.Math;

/// <summary>
/// Packs one group's tags into a table. The search seeds the grid from the row profile, then tries every
/// grid that moving the tags one at a time can form, each tag moving at most once, and keeps the table with
/// the smallest area, the fewest moves and the shape closest to square.
/// </summary>
internal static class SecondaryGroupLayoutSolver
{
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Tables within this multiple of the smallest area count as tied. Ties go to the candidate with the
    /// fewest moved tags, then to the shape closest to square.
    /// </summary>
    private const double AreaTieRatio = 1.01;

    /// <summary>
    /// Tag indices are never negative, so -1 cannot name a tag.
    /// </summary>
    private const int Hole = -1;

    /// <summary>One tag to place: its role order and size, size is the tag included and its border.</summary>
    internal readonly record struct Tag(DuctInsideLayoutRole Role, int Rank, double Width, double Height);

    /// <summary>One tag placed: left and top corner of its box.</summary>
    internal readonly record struct Spot(double X, double Y);

    /// <summary>The chosen table: one spot for each tag and the table's own size.</summary>
    internal sealed record Layout(IReadOnlyList<Spot> Spots, double Width, double Height);

    private sealed class PackedBox
    {
        public PackedBox(int tag, double x, double y, double width, double height)
        {
            Tag = tag;
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int Tag { get; }
        public double X { get; set; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>
    /// One table packed from a grid: the boxes, which <see cref="SecondaryGroupLayoutSolver.CloseGaps"/> may
    /// slide, and the table's own size. A grid is packed twice, once with each row's tags following each
    /// other and once with the tags lined up in columns, and the two give different tables.
    /// </summary>
    private sealed record Packed(PackedBox[] Boxes, double Width, double Height)
    {
        public double Area => Width * Height;

        /// <summary>
        /// Never below 1. The floor keeps a zero-sized side from dividing by zero.
        /// </summary>
        public double Aspect =>
            Math.Max(Width, Height) / Math.Max(1e-9, Math.Min(Width, Height));
    }

    internal static Layout Solve(IReadOnlyList<Tag> tags, SecondaryGroupLayoutProfile profile, double pad)
    {
        // An empty group would leave PackOf with no row to measure.
        if (tags.Count == 0)
            throw new ArgumentException("A secondary group needs at least one tag.", nameof(tags));

        var start = GridOf(tags, profile);
        var hasHoles = start.Any(row => row.Contains(Hole));
        var seen = new HashSet<string> { KeyOf(start) };
        var pending = new List<(int[][] Grid, bool[] Moved, int Moves)> { (start, new bool[tags.Count], 0) };
        var candidates = new List<(Packed Table, int Moves)>();

        // pending grows while it is walked, so this is a breadth-first search. It ends because
        // each tag moves at most once and seen drops any grid already reached, so a grid keeps the
        // move count of the first path that found it.
        for (var index = 0; index < pending.Count; index++)
        {
            var (grid, moved, moves) = pending[index];
            var plain = PackOf(tags, grid, pad, false);
            // End-of-row joins are offered only when the starting grid has holes. A join is kept
            // only when the new grid's plain pack is no wider and no taller than this grid's plain
            // pack.
            Func<int[][], bool>? fits = hasHoles
                ? next =>
                {
                    var packed = PackOf(tags, next, pad, false);
                    return packed.Width <= plain.Width + Epsilon && packed.Height <= plain.Height + Epsilon;
                }
                : null;

            // A grid with a pending step into a lower row's first cell is never a candidate
            // itself; only the grid after that step can be.
            var (stepPending, nextGrids) = MovesOf(grid, moved, fits);
            if (!stepPending)
            {
                candidates.Add((plain, moves));
                // Every grid is scored packed both ways, plain first, so on equal moves and aspect
                // the plain table wins.
                candidates.Add((PackOf(tags, grid, pad, true), moves));
            }

            var (rows, columns) = SpotsOf(grid, tags.Count);
            foreach (var next in nextGrids)
            {
                // Keys join cells with commas and rows with slashes, holes as -1, so grids with
                // different row lengths never share a key.
                if (!seen.Add(KeyOf(next)))
                    continue;

                var nextMoved = (bool[])moved.Clone();
                var nextMoves = moves;
                var (nextRows, nextColumns) = SpotsOf(next, tags.Count);
                // A tag counts once, however many later grids move it. A move changes only the
                // moved tag's cell, so comparing row and column finds exactly the tags that moved.
                for (var tag = 0; tag < tags.Count; tag++)
                {
                    if (nextMoved[tag])
                        continue;
                    if (nextRows[tag] != rows[tag] || nextColumns[tag] != columns[tag])
                    {
                        nextMoved[tag] = true;
                        nextMoves++;
                    }
                }

                pending.Add((next, nextMoved, nextMoves));
            }
        }

        // Thrown when every grid reached still had such a pending step.
        if (candidates.Count == 0)
            throw new InvalidOperationException("The secondary group search reached no layout without a pending step up.");

        var best = BestOf(candidates);
        CloseGaps(best, pad);

        var spots = new Spot[tags.Count];
        // Each tag sits in exactly one box, so every spot is filled.
        foreach (var box in best.Boxes)
            spots[box.Tag] = new Spot(box.X, box.Y);

        return new Layout(spots, best.Width, best.Height);
    }

    /// <summary>
    /// Seats the tags by the row profile, each cell taking the first unplaced tag of its role or staying a
    /// hole, and puts any tag the profile does not seat in a final row ordered by rank.
    /// </summary>
    private static int[][] GridOf(IReadOnlyList<Tag> tags, SecondaryGroupLayoutProfile profile)
    {
        var placed = new bool[tags.Count];
        var rows = new List<int[]>();

        foreach (var profileRow in profile.Rows)
        {
            var row = new int[profileRow.Count];
            for (var column = 0; column < profileRow.Count; column++)
            {
                row[column] = Hole;
                // Cells take tags in input order, so among tags of one role the lowest index is
                // seated first.
                for (var tag = 0; tag < tags.Count; tag++)
                {
                    if (placed[tag] || tags[tag].Role != profileRow[column])
                        continue;
                    row[column] = tag;
                    placed[tag] = true;
                    break;
                }
            }

            rows.Add(row);
        }

        // The index breaks rank ties, so the same input always gives the same final row.
        var rest = Enumerable.Range(0, tags.Count)
            .Where(t => !placed[t])
            .OrderBy(t => tags[t].Rank)
            .ThenBy(t => t)
            .ToArray();
        if (rest.Length != 0)
            rows.Add(rest);

        return rows.ToArray();
    }

    /// <summary>
    /// Grids one move on: a tag of the row below stepping into the hole above it, the last tag of the row
    /// above stepping into a hole ahead of a row's first tag, the first tag of the row below stepping into a
    /// hole past a row's last tag, or a row's last tag joining the end of an earlier row where
    /// <paramref name="fits"/> allows. The flag is set when a tag steps into the first cell of a row below the
    /// first; that step is then the only grid returned. A tag already moved is not moved again.
    /// </summary>
    private static (bool, List<int[][]>) MovesOf(int[][] grid, bool[] moved, Func<int[][], bool>? fits)
    {
        var nextGrids = new List<int[][]>();

        for (var row = 0; row < grid.Length; row++)
        {
            var tags = grid[row];
            var lower = row + 1 < grid.Length ? grid[row + 1] : null;
            var firstTag = Array.FindIndex(tags, t => t != Hole);
            var lastTag = Array.FindLastIndex(tags, t => t != Hole);

            for (var column = 0; column < tags.Length; column++)
            {
                // Only holes are filled, and in the top row only its first cell.
                if (tags[column] != Hole || (row == 0 && column != 0))
                    continue;

                // The tag of the row below in the same column steps up into the hole.
                if (lower is not null && column < lower.Length &&
                    lower[column] != Hole && !moved[lower[column]])
                {
                    var down = Move(grid, row + 1, column, row, column);
                    // Filling the first cell of a row below the top takes priority. The step is
                    // returned alone, so no other move from this grid is tried.
                    if (row > 0 && column == 0)
                        return (true, [down]);
                    nextGrids.Add(down);
                }

                // The last tag of the row above steps down into a hole ahead of this row's first tag.
                if (row > 0 && (firstTag == Hole || column < firstTag))
                {
                    var upper = grid[row - 1];
                    var lastOfUpper = Array.FindLastIndex(upper, t => t != Hole);
                    // Needs a tag past the first cell of the row above. A tag in that row's first
                    // cell, or an all-hole row (index -1), never steps down this way.
                    if (lastOfUpper > 0 && !moved[upper[lastOfUpper]])
                        nextGrids.Add(Move(grid, row - 1, lastOfUpper, row, column));
                }

                // The first tag of the row below steps up into a hole past this row's last tag.
                if (row > 0 && lower is not null && lastTag >= 0 && column > lastTag)
                {
                    var onto = Array.FindIndex(lower, t => t != Hole);
                    if (onto >= 0 && !moved[lower[onto]])
                        nextGrids.Add(Move(grid, row + 1, onto, row, column));
                }
            }

            // This row's last tag joins the end of an earlier row, kept only where the packed table grows
            // no larger.
            if (fits is not null && row > 0 && lastTag >= 0 && !moved[grid[row][lastTag]])
            {
                for (var above = 0; above < row; above++)
                {
                    if (Array.TrueForAll(grid[above], t => t == Hole))
                        continue;
                    var shifted = Copy(grid);
                    var head = new int[grid[above].Length + 1];
                    grid[above].CopyTo(head, 0);
                    head[grid[above].Length] = grid[row][lastTag];
                    shifted[above] = head;
                    // The emptied cell stays a hole, and a row left all holes is dropped when
                    // packed.
                    shifted[row][lastTag] = Hole;
                    if (fits(shifted))
                        nextGrids.Add(shifted);
                }
            }
        }

        return (false, nextGrids);
    }

    private static int[][] Move(int[][] grid, int fromRow, int fromColumn, int toRow, int toColumn)
    {
        var next = Copy(grid);
        next[toRow][toColumn] = next[fromRow][fromColumn];
        next[fromRow][fromColumn] = Hole;
        return next;
    }

    private static int[][] Copy(int[][] grid) =>
        grid.Select(row => (int[])row.Clone()).ToArray();

    private static string KeyOf(int[][] grid) =>
        string.Join("/", grid.Select(row => string.Join(",", row)));

    /// <summary>Tag to row and column for one grid.</summary>
    private static (int[], int[]) SpotsOf(int[][] grid, int tagCount)
    {
        var row = new int[tagCount];
        var column = new int[tagCount];
        for (var r = 0; r < grid.Length; r++)
        {
            for (var c = 0; c < grid[r].Length; c++)
            {
                if (grid[r][c] == Hole)
                    continue;
                row[grid[r][c]] = r;
                column[grid[r][c]] = c;
            }
        }

        return (row, column);
    }

    /// <summary>
    /// Lays the tags out row by row, each row's tags left to right with holes dropped. Each tag sits below
    /// every tag of an earlier row it overlaps across, and no higher than its row's first tag. With
    /// <paramref name="columns"/> each tag starts at its column's offset, every column as wide as its widest
    /// tag, so the columns line up; without it each tag follows the one before it.
    /// </summary>
    private static Packed PackOf(IReadOnlyList<Tag> tags, int[][] grid, double pad, bool columns)
    {
        // Holes and empty rows are dropped here. A column below is therefore a tag's place among
        // its row's tags, not its grid column.
        var rows = grid.Select(row => row.Where(t => t != Hole).ToArray())
            .Where(row => row.Length != 0).ToArray();
        var columnCount = rows.Max(row => row.Length);

        var slide = new double[columnCount];
        var shift = 0.0;
        for (var column = 0; column < columnCount; column++)
        {
            slide[column] = shift;
            // Each column's offset is the sum of the widest tags of the columns before it plus
            // pad. For example, a column 0 holding widths 10 and 14 with pad 2 puts column 1 at
            // 16.
            shift += rows.Max(row => column < row.Length ? tags[row[column]].Width : 0.0) + pad;
        }

        var boxes = new List<PackedBox>();
        var rowOf = new List<int>();
        for (var row = 0; row < rows.Length; row++)
        {
            double lowest = 0;
            double left = 0;
            for (var column = 0; column < rows[row].Length; column++)
            {
                if (columns)
                    left = slide[column];
                var tag = tags[rows[row][column]];
                var top = lowest;
                for (var b = 0; b < boxes.Count; b++)
                {
                    var above = boxes[b];
                    if (rowOf[b] >= row) continue;
                    // Boxes closer across than pad count as overlapping, so a tag clears every
                    // earlier-row box within pad of it sideways.
                    if (above.X >= left + tag.Width + pad - Epsilon || above.X + above.Width + pad <= left + Epsilon)
                        continue;
                    top = Math.Max(top, above.Y + above.Height + pad);
                }
                // The row's first tag sets the row's floor. Later tags may sit lower but never
                // higher.
                if (column == 0)
                    lowest = top;

                boxes.Add(new PackedBox(rows[row][column], left, top, tag.Width, tag.Height));
                rowOf.Add(row);
                left += tag.Width + pad;
            }
        }

        // Table size is the outer box extents, with no pad after the last column or row.
        return new Packed(boxes.ToArray(), boxes.Max(box => box.X + box.Width), boxes.Max(box => box.Y + box.Height));
    }

    /// <summary>
    /// Among the tables within <see cref="AreaTieRatio"/> of the smallest area, takes the one with the fewest
    /// moves; on equal moves a table replaces the one held only when it is closer to square by more than a
    /// tolerance, so otherwise the earliest stays.
    /// </summary>
    private static Packed BestOf(List<(Packed Table, int Moves)> candidates)
    {
        var smallest = candidates.Min(candidate => candidate.Table.Area);
        // candidates[0] is only a placeholder. The first candidate inside the tie band is taken
        // whatever its moves.
        var chosen = candidates[0];
        var hasChosen = false;

        const double AspectTolerance = 1e-6;
        foreach (var candidate in candidates)
        {
            if (candidate.Table.Area > smallest * AreaTieRatio)
                continue;
            if (!hasChosen || candidate.Moves < chosen.Moves)
                chosen = candidate;
            else if (candidate.Moves == chosen.Moves &&
                     candidate.Table.Aspect < chosen.Table.Aspect - AspectTolerance)
                chosen = candidate;
            hasChosen = true;
        }

        return chosen.Table;
    }

    /// <summary>
    /// Slides boxes sideways to close the gaps of a packed table. Boxes that face each other across a band
    /// of height are linked, and a set of boxes slides one way when that shrinks the gaps between linked
    /// boxes, weighed by the height they face each other over. Each round takes the slide that saves the
    /// most, as far as the table edge and the gaps to the boxes left standing allow, until none saves.
    /// </summary>
    private static void CloseGaps(Packed table, double pad)
    {
        var boxes = table.Boxes;
        var count = boxes.Length;
        // Widening each box by half the pad above and below makes boxes stacked pad apart share a
        // level, so no thin band opens between them.
        double Top(int i) => boxes[i].Y - pad / 2;
        double Bottom(int i) => boxes[i].Y + boxes[i].Height + pad / 2;

        // Between each two neighbouring levels the boxes spanning that band are linked left to right, and
        // each link weighs the band's height into the growth of both its boxes.
        var levels = Enumerable.Range(0, count)
            .SelectMany(i => new[] { Top(i), Bottom(i) })
            .Distinct().OrderBy(level => level).ToArray();
        var growth = new double[count];
        var order = new List<(int Left, int Right)>();
        var linked = new HashSet<(int, int)>();
        for (var k = 0; k + 1 < levels.Length; k++)
        {
            var meeting = Enumerable.Range(0, count)
                .Where(i => Top(i) < levels[k] + Epsilon && Bottom(i) > levels[k + 1] - Epsilon)
                .OrderBy(i => boxes[i].X).ToArray();
            for (var m = 0; m + 1 < meeting.Length; m++)
            {
                // A link weighs its band height against the gap. Sliding the left box right or the
                // right box left shrinks the gap, while sliding both together leaves it. For
                // example, a box that is only the left of one link over a 5-high band has growth
                // -5, and moving it right by 3 saves 15.
                growth[meeting[m]] -= levels[k + 1] - levels[k];
                growth[meeting[m + 1]] += levels[k + 1] - levels[k];
                if (linked.Add((meeting[m], meeting[m + 1])))
                    order.Add((meeting[m], meeting[m + 1]));
            }
        }

        // Only linked boxes take part. The room between a linked pair beyond the pad, and a box's room to
        // the table edge it moves toward.
        var boxIndices = order.SelectMany(pair => new[] { pair.Left, pair.Right }).Distinct().ToArray();
        double Room(int a, int b) => boxes[b].X - boxes[a].X - boxes[a].Width - pad;
        double Headroom(int i, int direction) => direction > 0
            ? table.Width - boxes[i].X - boxes[i].Width
            : boxes[i].X;

        while (true)
        {
            SlideMove? move = null;
            var directions = new[] { 1, -1 };
            for (var d = 0; d < directions.Length; d++)
            {
                var direction = directions[d];
                // The boxes each box presses against on the side it moves toward; it moves only with them.
                var touching = boxIndices.ToDictionary(i => i, _ => new List<int>());
                foreach (var (a, b) in order)
                {
                    // Pairs with no room beyond pad press together, so the pressing box may slide
                    // only alongside the box it presses.
                    if (Room(a, b) > Epsilon) continue;
                    if (direction > 0) touching[a].Add(b); else touching[b].Add(a);
                }
                // Boxes are tried from the side they move toward, so the boxes a box presses against are
                // decided before it is.
                var front = direction > 0
                    ? boxIndices.OrderByDescending(i => boxes[i].X).ToArray()
                    : boxIndices.OrderBy(i => boxes[i].X).ToArray();
                var set = new HashSet<int>();

                // Tries every subset of the linked boxes, first without box k and then with it, so
                // the work doubles with each linked box.
                void Search(int k)
                {
                    if (k < front.Length)
                    {
                        Search(k + 1);
                        var i = front[k];
                        if (Headroom(i, direction) > Epsilon && touching[i].TrueForAll(set.Contains))
                        {
                            set.Add(i);
                            Search(k + 1);
                            set.Remove(i);
                        }
                        return;
                    }

                    var saving = 0.0;
                    var room = double.PositiveInfinity;
                    foreach (var j in set)
                    {
                        saving += direction * growth[j];
                        room = Math.Min(room, Headroom(j, direction));
                    }
                    // saving is negative for a slide that closes gaps; zero or positive is no
                    // gain.
                    if (saving > -Epsilon) return;
                    // The slide also stops at the nearest link that crosses the set's edge on the
                    // moving side, not only at the table edge.
                    foreach (var (a, b) in order)
                        if (direction > 0 ? set.Contains(a) && !set.Contains(b) : set.Contains(b) && !set.Contains(a))
                            room = Math.Min(room, Room(a, b));
                    if (room <= Epsilon) return;

                    var found = new SlideMove(set.OrderBy(i => i).ToArray(), direction, room, -saving * room);
                    if (move is null || BeatsMove(found, move.Value)) move = found;
                }
                Search(0);
            }
            if (move is null) return;
            // The table size stays as packed, and Headroom keeps every box inside it.
            foreach (var i in move.Value.Set)
                boxes[i].X += move.Value.Direction * move.Value.Room;
        }

        // The larger saving wins; on a tie the sets are compared from their highest box down and the lower
        // index wins, a shorter set before a longer one, then the move to the right, so the pick does not
        // hang on the order the search met the sets in.
        static bool BeatsMove(SlideMove a, SlideMove b)
        {
            if (Math.Abs(a.Saving - b.Saving) > Epsilon)
                return a.Saving > b.Saving;
            for (int i = a.Set.Length - 1, j = b.Set.Length - 1; i >= 0 || j >= 0; i--, j--)
            {
                if (i < 0) return true;
                if (j < 0) return false;
                if (a.Set[i] != b.Set[j]) return a.Set[i] < b.Set[j];
            }
            return a.Direction > b.Direction;
        }
    }

    /// <summary>A slide of boxes: the boxes, the way they move, how far, and the gap it saves.</summary>
    private readonly record struct SlideMove(int[] Set, int Direction, double Room, double Saving);
}
