/*
 * Turns raw symbolic graphics into plan lines and filled polygons, copying only X and Y from each
 * point. Input that is null or has neither lines nor fills yields null rather than an empty
 * object. Fills keep their vertex order, one array per fill.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Elements;

public sealed record SymbolicPlanGraphics(
    IReadOnlyList<PlanLine2D> Lines,
    IReadOnlyList<Point2D[]> Fills)
{
    public static SymbolicPlanGraphics? From(Pipeline.RawSymbolicGraphics? raw)
    {
        if (raw is null || (raw.Lines.Count == 0 && raw.Fills.Count == 0))
            return null;

        var lines = raw.Lines
            .Select(line => new PlanLine2D(
                new Point2D(line.Start.X, line.Start.Y),
                new Point2D(line.End.X, line.End.Y),
                line.ThicknessMm))
            .ToList();
        var fills = raw.Fills
            .Select(fill => fill.Vertices.Select(vertex => new Point2D(vertex.X, vertex.Y)).ToArray())
            .ToList();
        return new SymbolicPlanGraphics(lines, fills);
    }
}
