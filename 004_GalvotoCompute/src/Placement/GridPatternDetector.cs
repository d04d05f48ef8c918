/*
 * Groups air terminals whose centres line up along X or Y into shared GridGroup objects. Every
 * pair is tested, and a pair whose centres differ by at most 50 mm in X or in Y is joined in a
 * union-find. Alignment therefore spreads transitively: A and C join through B even when they are
 * not aligned with each other. Connected sets of at least three become groups numbered from zero.
 * Smaller sets, and inputs with fewer than three terminals, get no entry. New groups start with a
 * null direction and axis, which stay settable.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

public sealed class GridGroup
{
    public int GroupId { get; }
    public CardinalDirection? AssignedDirection { get; set; }
    public Vector2D? AssignedPrimaryAxis { get; set; }

    public GridGroup(int groupId)
    {
        GroupId = groupId;
        AssignedDirection = null;
        AssignedPrimaryAxis = null;
    }
}

public sealed class GridPatternDetector
{
    private const double AxisAlignmentToleranceMm = 50.0;
    private const int MinGroupSize = 3;

    /// <summary>
    /// All members of a component map to the same group instance, and the pairwise test is
    /// quadratic in the terminal count. A repeated ElementId keeps the group of its last
    /// occurrence.
    /// </summary>
    public IReadOnlyDictionary<ElementKey, GridGroup> DetectGridGroups(
        IReadOnlyList<ElementPlacementGeometry> airTerminals)
    {
        var result = new Dictionary<ElementKey, GridGroup>();
        if (airTerminals.Count < MinGroupSize)
            return result;

        var uf = new UnionFind(airTerminals.Count);
        for (var i = 0; i < airTerminals.Count; i++)
            for (var j = i + 1; j < airTerminals.Count; j++)
                if (AreAxisAligned(airTerminals[i].Center, airTerminals[j].Center))
                    uf.Union(i, j);

        var components = new Dictionary<int, List<int>>();
        for (var i = 0; i < airTerminals.Count; i++)
        {
            var root = uf.Find(i);
            if (!components.TryGetValue(root, out var members))
            {
                members = [];
                components[root] = members;
            }
            members.Add(i);
        }

        var groupId = 0;
        // Ids follow the dictionary's enumeration order, and skipped components use up no id.
        foreach (var members in components.Values)
        {
            if (members.Count < MinGroupSize) continue;
            var group = new GridGroup(groupId++);
            foreach (var idx in members)
                result[airTerminals[idx].ElementId] = group;
        }

        return result;
    }

    /// <summary>
    /// Example: (0,0) and (40,900) match since dx = 40 ≤ 50, while (0,0) and (60,60) do not.
    /// </summary>
    private static bool AreAxisAligned(Point2D a, Point2D b)
    {
        var dx = System.Math.Abs(a.X - b.X);
        var dy = System.Math.Abs(a.Y - b.Y);
        return dx <= AxisAlignmentToleranceMm || dy <= AxisAlignmentToleranceMm;
    }

    /// <summary>
    /// Disjoint-set forest over indices 0 to count-1, where each index starts as its own root.
    /// </summary>
    private sealed class UnionFind
    {
        private readonly int[] _parent;
        private readonly int[] _rank;

        public UnionFind(int count)
        {
            _parent = new int[count];
            _rank = new int[count];
            for (var i = 0; i < count; i++) _parent[i] = i;
        }

        public int Find(int x)
        {
            while (_parent[x] != x)
            {
                // Path halving points x at its grandparent, which shortens later lookups.
                _parent[x] = _parent[_parent[x]];
                x = _parent[x];
            }
            return x;
        }

        public void Union(int a, int b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (ra == rb) return;
            // Hangs the lower-rank root under the higher one, keeping trees shallow.
            if (_rank[ra] < _rank[rb]) (ra, rb) = (rb, ra);
            _parent[rb] = ra;
            // Rank grows only when two equal-rank trees merge.
            if (_rank[ra] == _rank[rb]) _rank[ra]++;
        }
    }
}
