using Point2D = Galvoto.Compute.Placement.Math.Point2D;
using RcElementsConnector = Galvoto.Compute.Elements.NormalizedConnector;
using Vector2D = Galvoto.Compute.Placement.Math.Vector2D;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Resolves a fitting's tap-RUN axis — the direction of the run pipe on plan — from its
/// 3D connector directions. Shared by the UNCONDITIONAL upgrade-inlet run enforcement
/// (see <c>UpgradeAssemblyPartResolver</c>) so a failed structural tier-2 inlet read
/// still lands on the run axis when a LivePanner-style tap holds it.
/// </summary>
internal static class TapRunAxisResolver
{
    /// <summary>
    /// Share of a connector direction's length that must lie in the plan plane before it
    /// contributes to the run axis.
    /// </summary>
    private const double MinimumPlanComponent = 0.5;

    /// <summary>
    /// Cosine above which a facade edge counts as running PARALLEL to the run — sampled
    /// chamfer edges on a tilted facade land a couple of degrees off the bulk
    /// chamfer-versus-straight axis, so "unparallel" is judged loosely. 0.985 is within
    /// ~10°, far below the ~45°-from-run angle any real chamfer must hold in plan.
    /// </summary>
    private const double RunParallelCosine = 0.985;

    /// <summary>
    /// How much more chamfer than straight wall length (or vice versa) the unparallel
    /// facade edges must show on one side of the run line before the orientation is
    /// trusted — wall segmentation splits across edges unevenly, so the dominance is
    /// checked on TOTAL edge length, not on counts.
    /// </summary>
    private const double ChamferDominanceRatio = 2.0;

    private const double Epsilon = 1e-9;

    /// <summary>
    /// The fitting's tap-RUN axis in plan — the branch-input connector's direction turned
    /// a quarter turn, with the chamfer side (the facade normal slants in the PLAN plane on
    /// a tilted facade) resolved NOT to overhang the cleared band it must land in, or <c>null</c>.
    /// </summary>
    /// <param name="connectors">The fitting's authored (or derived) connectors.</param>
    /// <param name="planOutline">The fitting's plan outline; drives the wall-side orientation.</param>
    internal static Vector2D? Resolve(IReadOnlyList<RcElementsConnector> connectors, IReadOnlyList<Point2D> planOutline)
    {
        Vector2D? branch = ResolveBranchDirection(connectors);
        if (branch is null)
        {
            return null;
        }

        // The run lies perpendicular to the branch in plan. Its sign is arbitrary here and is
        // fixed only by the orientation step or by canonicalizing.
        Vector2D run = branch.Value.Rotate90CCW();
        Vector2D? oriented = OrientAwayFromChamfer(run, planOutline);
        // When neither side dominates, the run is canonicalized so that the same line always
        // yields the same vector, whatever the connector's sign.
        return oriented ?? Canonicalize(run);
    }

    /// <summary>
    /// The branch-input connector direction, planar-normalized. A flat run is the same
    /// direction seen from either end, and "the run" is one infinite line in plan — so no
    /// away-from-supply choice belongs here. Two riser connectors share the footprint in
    /// plan but must NOT be averaged: a steep averaged direction planar-normalizes into a
    /// fabricated run axis perpendicular to whichever facade faced that fictitious way.
    /// When several plan-valid mains are declared, the SMALLEST main sizes the run — the
    /// pass that bores the source's plan proxy is the largest main and the run must match
    /// it in cross-section — so the direction with the smallest proxy area wins
    /// (the squared diameter when a diameter is set, otherwise <c>Width * Height</c>).
    /// </summary>
    private static Vector2D? ResolveBranchDirection(IReadOnlyList<RcElementsConnector> connectors)
    {
        Vector2D? direction = null;
        double smallestProxyArea = double.MaxValue;

        foreach (RcElementsConnector connector in connectors)
        {
            if (connector.Direction is not { } direction3D)
            {
                continue;
            }

            double planLength = Math.Sqrt((direction3D.X * direction3D.X) + (direction3D.Y * direction3D.Y));
            double totalLength = Math.Sqrt((planLength * planLength) + (direction3D.Z * direction3D.Z));
            // Steep connectors are skipped: (1,0,1) gives a plan share of about 0.71 and counts,
            // while (1,0,2) gives about 0.45 and is dropped. Zero-length directions are skipped
            // too, so the division below never sees a zero plan length.
            if (totalLength <= Epsilon || (planLength / totalLength) < MinimumPlanComponent)
            {
                continue;
            }

            double proxyArea = GetConnectorProxyArea(connector);
            // A strict comparison means a tie keeps the connector listed first. A connector with
            // no size data has a proxy area of 0, so it wins over any sized one.
            if (proxyArea < smallestProxyArea)
            {
                smallestProxyArea = proxyArea;
                // Dividing by the plan length yields a unit plan vector.
                direction = new Vector2D(direction3D.X / planLength, direction3D.Y / planLength);
            }
        }

        return direction;
    }

    /// <summary>
    /// Orients the run so it points INTO THE BODY of its host — away from the wall that
    /// faces it — and never along the facade. The tap sits flush against that wall, so
    /// letting either the upgrade path's away-from-supply orientation or a facade-parallel
    /// direction stand leaves the dougong's cleared band overhanging onto the wall. The
    /// body side is the plan centroid side on its own and the only correct choice for the
    /// tap, which straddles the facade centerline.
    /// </summary>
    /// <returns>The oriented run, or <c>null</c> when no reliably wall-normal axis exists
    /// and the planar-normalized default should stand.</returns>
    private static Vector2D? OrientAwayFromChamfer(Vector2D run, IReadOnlyList<Point2D> planOutline)
    {
        // Fewer than three vertices enclose no area, so the canonical default stands.
        if (planOutline is null || planOutline.Count < 3)
        {
            return null;
        }

        // The run's own line through the plan centroid, and how far each plan vertex
        // stands off it. A vertex is "beyond" the line only past a rounding tolerance —
        // anywhere up to a hair past the centroid is the tap body or its midpoint, not
        // the bounding wall; the far walls stand roughly half the plan depth beyond.
        double minTransverse = double.MaxValue;
        double maxTransverse = double.MinValue;
        foreach (Point2D vertex in planOutline)
        {
            double transverse = (vertex.X * run.X) + (vertex.Y * run.Y);
            minTransverse = Math.Min(minTransverse, transverse);
            maxTransverse = Math.Max(maxTransverse, transverse);
        }

        // This is the midpoint of the outline's extent along the run, not its area centroid. For
        // example, projections from 0 to 10 give 5.
        double centroid = (minTransverse + maxTransverse) / 2.0;

        // Facade edges UNPARALLEL to the run, classified by which wall they bound. A
        // parallel edge's own overshoot past the line is noise, and parallel straight
        // walls stay ordinary facades.
        double chamfer = 0.0;
        double straight = 0.0;
        for (int i = 0; i < planOutline.Count; i++)
        {
            Point2D current = planOutline[i];
            // The modulo wraps the last vertex back to the first, so the closing edge is counted.
            Point2D next = planOutline[(i + 1) % planOutline.Count];
            Vector2D edge = next - current;
            double length = edge.Length;
            if (length <= Epsilon)
            {
                continue;
            }

            // The absolute dot product is the edge's length projected onto the run. For example, a
            // 10-unit edge at 45° adds about 7.07 and passes the 0.985 cosine filter.
            double alignment = Math.Abs(edge.DotProduct(run));
            if ((alignment / length) > RunParallelCosine)
            {
                continue;
            }

            double midTransverse = ((current.X + next.X) * run.X + (current.Y + next.Y) * run.Y) / 2.0;
            // A midpoint exactly at the centroid counts as straight.
            if (midTransverse > centroid)
            {
                chamfer += alignment;
            }
            else
            {
                straight += alignment;
            }
        }

        // The chamfer has to dominate on TOTAL edge length: wall segmentation splits a
        // kinked facade across edges unevenly, so counting edges would let the split
        // choose the wall side.
        if (chamfer > Epsilon && chamfer >= ChamferDominanceRatio * straight)
        {
            // The chamfer lies on the +run side, so the run is flipped. For example, chamfer 6
            // against straight 2 passes, since 6 ≥ 2 × 2.
            return -run;
        }

        if (straight > Epsilon && straight >= ChamferDominanceRatio * chamfer)
        {
            return run;
        }

        // Neither side dominates, for example 5 against 4, or both are zero.
        return null;
    }

    /// <summary>
    /// Canonical representative of a branch-connector direction's two opposite-sign
    /// equivalents: the one whose X component is positive, or, when X is zero, the one
    /// whose Y component is positive. Both the X-axis and Y-axis vectors collapse to a
    /// single representative shape.
    /// </summary>
    private static Vector2D Canonicalize(Vector2D run)
    {
        // For example, (-1,0) becomes (1,0). When |X| is within tolerance, the sign of Y decides,
        // so (0,-1) becomes (0,1).
        bool flipX = Math.Abs(run.X) > Epsilon ? run.X < 0.0 : run.Y < 0.0;
        return flipX ? -run : run;
    }

    private static double GetConnectorProxyArea(RcElementsConnector connector)
    {
        // A null or non-positive diameter falls back to Width × Height. A missing width or height
        // counts as 0.
        return connector.Diameter is > 0.0
            ? connector.Diameter.GetValueOrDefault() * connector.Diameter.GetValueOrDefault()
            : connector.Width.GetValueOrDefault() * connector.Height.GetValueOrDefault();
    }
}
