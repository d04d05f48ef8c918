/*
 * Picks grids running within about a degree of a direction and ranks them by a caller-supplied
 * distance, dropping grids whose distance is null. NearestParallel returns the head of that
 * ranking or null, and PlacementFallbacks keeps at most four alternatives.
 */
using Galvoto.Compute.Placement.Math;
namespace Galvoto.Compute.Dimensioning;

public static class DimensionGridSelection
{
    internal static IEnumerable<DimensionGrid> PlacementFallbacks(IReadOnlyList<DimensionGrid> alternatives) =>
        alternatives.Take(4);

    /// <summary>
    /// The absolute cosine makes opposite directions count as parallel too.
    /// </summary>
    public static bool IsParallel(DimensionGridFrame grid, Vector2D direction) =>
        Math.Abs(grid.UnitAlong.Normalize().DotProduct(direction.Normalize())) >= Math.Cos(1.0 * Math.PI / 180) - 1e-12;

    internal static IReadOnlyList<DimensionGrid> RankedParallel(
        IReadOnlyList<DimensionGrid> grids, Vector2D direction,
        Func<DimensionGridFrame, double?> distanceMm)
    {
        var ranked = grids
            .Where(g => IsParallel(g.Frame, direction))
            .Select(g => (Grid: g, Distance: distanceMm(g.Frame)))
            .Where(x => x.Distance is not null)
            .Select(x => (x.Grid, Distance: x.Distance!.Value))
            .OrderBy(x => x.Distance)
            .ToArray();
        // Grids within 5 mm of a group's nearest one are ordered by name, then by element id.
        var placement = new List<DimensionGrid>(ranked.Length);
        // Each group is anchored at its first distance, so 0, 4 and 7 give groups {0, 4} and {7};
        // name order inside a group can put a grid up to 5 mm farther first.
        for (var start = 0; start < ranked.Length;)
        {
            var end = start + 1;
            while (end < ranked.Length && ranked[end].Distance <= ranked[start].Distance + 5 + 1e-9)
            {
                end++;
            }

            placement.AddRange(ranked.Skip(start).Take(end - start).OrderBy(x => x.Grid.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Grid.ElementId)
                .Select(x => x.Grid));
            start = end;
        }

        return placement;
    }

    public static DimensionGrid? NearestParallel(IReadOnlyList<DimensionGrid> grids, Vector2D direction,
        Func<DimensionGridFrame, double?> distanceMm) =>
        RankedParallel(grids, direction, distanceMm).FirstOrDefault();
}
