/*
 * Recognises a rectangular straight section from plan lines. It looks for a line crossing the
 * start point squarely, centred on it, whose length is the width. It then confirms the end cap and
 * both side edges within 1 and returns a box along start–end of that width. Null if no width is
 * found, widths disagree by more than 1, lines are null or the segment is 1 or shorter.
 */
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement.Math;

internal static class ElbowStraightSectionBuilder
{
    internal static OBB? TryBuild(
        Point2D start, Point2D end, IReadOnlyList<PlanLine2D>? lines)
    {
        if (lines is null || (end - start).Length <= 1)
        {
            return null;
        }

        Vector2D reading = (end - start).Normalize();
        Vector2D across = reading.Rotate90CCW();
        double? sectionWidth = null;
        foreach (PlanLine2D line in lines)
        {
            Vector2D lineStart = line.Start - start;
            Vector2D lineEnd = line.End - start;
            double startOffset = lineStart.DotProduct(across);
            double endOffset = lineEnd.DotProduct(across);
            // Both ends within 1 of the cross line at start, centred within 1 and on opposite
            // sides. Example: offsets +50 and −50 give width 100.
            if (System.Math.Abs(lineStart.DotProduct(reading)) > 1 ||
                System.Math.Abs(lineEnd.DotProduct(reading)) > 1 ||
                System.Math.Abs(startOffset + endOffset) > 1 ||
                startOffset * endOffset >= 0)
            {
                continue;
            }

            double width = System.Math.Abs(startOffset - endOffset);
            Vector2D halfWidth = across * (width / 2);
            if (!HasEdge(end - halfWidth, end + halfWidth) ||
                !HasEdge(start - halfWidth, end - halfWidth) ||
                !HasEdge(start + halfWidth, end + halfWidth))
            {
                continue;
            }

            if (sectionWidth is not null && System.Math.Abs(sectionWidth.Value - width) > 1)
            {
                return null;
            }

            // Agreeing widths keep the largest.
            sectionWidth = sectionWidth is null
                ? width
                : System.Math.Max(sectionWidth.Value, width);
        }

        return sectionWidth is null ? null : OBB.FromLineAndWidth(start, end, sectionWidth.Value);

        // Matches a line in either orientation, each endpoint within 1.
        bool HasEdge(Point2D a, Point2D o) =>
            lines.Any(line =>
                ((line.Start - a).Length <= 1 && (line.End - o).Length <= 1) ||
                ((line.Start - o).Length <= 1 && (line.End - a).Length <= 1));
    }
}
