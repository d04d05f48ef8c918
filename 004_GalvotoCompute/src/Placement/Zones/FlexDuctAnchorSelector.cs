/*
 * Picks up to six path segments as anchors for flex duct tag zones, spreading them by position
 * along the path. Each segment's length is twice its ExtentX, and a running sum gives each
 * segment's start position. The first and last segments are always taken when there are at least
 * two. The other slots go to whichever unused segments have midpoints nearest to evenly spaced
 * target positions. The result is in ascending index order.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

public static class FlexDuctAnchorSelector
{
    public static int MaxAnchors => 6;

    public static IReadOnlyList<int> SelectAnchors(IReadOnlyList<OBB> pathObbs)
    {
        if (pathObbs.Count == 0)
            return Array.Empty<int>();

        if (pathObbs.Count == 1)
            return [0];

        // Example: four boxes with ExtentX 50 give lengths of 100 and starts of 0, 100, 200, 300
        // and 400, so the total is 400.
        double[] widths = new double[pathObbs.Count];
        double[] cumulativeStart = new double[pathObbs.Count + 1];
        cumulativeStart[0] = 0;
        for (int i = 0; i < pathObbs.Count; i++)
        {
            widths[i] = pathObbs[i].ExtentX * 2;
            cumulativeStart[i + 1] = cumulativeStart[i] + widths[i];
        }

        double totalPath = cumulativeStart[^1];
        // A path whose total length is near zero gets a single anchor even when it has several
        // segments.
        if (totalPath < 1e-6)
            return [0];

        int maxAnchors = System.Math.Min(MaxAnchors, pathObbs.Count);
        var anchorIndices = new List<int>(maxAnchors);
        // The set keeps an index from being added twice, for example when a later target picks a
        // segment already used.
        var usedSegments = new HashSet<int>();

        void AddAnchor(int segmentIndex)
        {
            if (usedSegments.Add(segmentIndex))
            {
                anchorIndices.Add(segmentIndex);
            }
        }

        AddAnchor(0);
        AddAnchor(pathObbs.Count - 1);

        // With two segments, both slots are filled here and the loop below does not run.
        int remainingSlots = maxAnchors - anchorIndices.Count;
        for (int i = 0; i < remainingSlots; i++)
        {
            // In the four-segment example, two slots remain, so the targets are 400/3 ≈ 133.3 and
            // 800/3 ≈ 266.7. They pick segment 1 (midpoint 150) and then segment 2 (midpoint 250),
            // giving [0,1,2,3].
            double targetPathPosition = ((i + 1) / (double)(remainingSlots + 1)) * totalPath;
            int bestIndex = -1;
            double bestDistance = double.MaxValue;

            for (int s = 0; s < pathObbs.Count; s++)
            {
                if (usedSegments.Contains(s)) continue;

                double segmentStart = cumulativeStart[s];
                double segmentEnd = cumulativeStart[s + 1];
                double distance = System.Math.Abs((segmentStart + segmentEnd) * 0.5 - targetPathPosition);
                // The strict comparison means a tie keeps the lower segment index.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = s;
                }
            }

            if (bestIndex >= 0)
            {
                AddAnchor(bestIndex);
            }
        }

        anchorIndices.Sort();
        return anchorIndices;
    }
}
