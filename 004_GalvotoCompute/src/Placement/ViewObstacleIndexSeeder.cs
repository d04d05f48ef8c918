/*
 * Loads view obstacles into a spatial index as host-body entries tagged with each obstacle's
 * element id. SeedAll walks the list in order and returns zero for a null or empty list. Seed
 * inserts the polygon when it has at least three points, and an oriented box for each blocking
 * line. When an obstacle has both, both are inserted. The bounding box is used only when neither
 * was inserted.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Placement;

public static class ViewObstacleIndexSeeder
{
    public static int SeedAll(
        SpatialIndex index,
        IReadOnlyList<RawViewObstacle> viewObstacles)
    {
        if (viewObstacles is null || viewObstacles.Count == 0)
            return 0;

        var seeded = 0;
        foreach (var obstacle in viewObstacles)
        {
            Seed(index, obstacle);
            seeded++;
        }

        // The count is of obstacles, not index entries: one obstacle with three blocking lines
        // adds three entries but counts once.
        return seeded;
    }

    private static void Seed(SpatialIndex index, RawViewObstacle obstacle)
    {
        var hadGeometry = false;

        if (obstacle.BlockingPolygon is { Count: >= 3 } polygon)
        {
            index.Insert(
                polygon.Select(p => new Point2D(p.X, p.Y)).ToArray(),
                obstacle.ElementId,
                SpatialEntryKind.HostBody);
            hadGeometry = true;
        }

        if (obstacle.BlockingLines is { Count: > 0 } lines)
        {
            foreach (var line in obstacle.BlockingLines)
            {
                var start = new Point2D(line.Start.X, line.Start.Y);
                var end = new Point2D(line.End.X, line.End.Y);
                var obb = OBB.FromLineAndWidth(start, end, line.ThicknessMm);
                index.Insert(obb, obstacle.ElementId, SpatialEntryKind.HostBody);
            }
            hadGeometry = true;
        }

        if (!hadGeometry)
        {
            index.Insert(ToRect(obstacle.BoundingBox), obstacle.ElementId, SpatialEntryKind.HostBody);
        }
    }

    private static Rect2D ToRect(RawBoundingBox boundingBox)
    {
        return new Rect2D(
            boundingBox.Min.X,
            boundingBox.Min.Y,
            boundingBox.Max.X,
            boundingBox.Max.Y);
    }
}
