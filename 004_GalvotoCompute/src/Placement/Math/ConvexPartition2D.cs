using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Placement.Math {
    /// <summary>
    /// Sweep-line trapezoidation: every slab between distinct X-coordinates holds the chords of
    /// the ring that span it. Consecutive chords bound trapezoids, and trapezoids are convex.
    /// </summary>
    public static class ConvexPartition2D {
        // Ring vertices that duplicate their predecessor, or lie within the collinear tolerance of
        // the line through their neighbours, are one vertex as far as the partition is concerned.
        private const double CollinearToleranceMm = 0.05;
        private const double DuplicateToleranceMm = 0.000001;

        // Below this a distance, length, or area is within double rounding of zero and must not
        // be reported as a real polygon or a positive-width slab.
        private const double LengthToleranceMm = 0.000000001;
        private const double AreaToleranceMm2 = 0.000000001;

        /// <summary>
        /// Partitions even-odd rings into convex polygons. A ring's winding decides its role: a
        /// counter-clockwise ring is solid material and a clockwise ring is a hole inside one of
        /// the solid rings, so a hole is carved away rather than treated as blocked space.
        /// </summary>
        public static IReadOnlyList<Point2D[]> Decompose(IReadOnlyList<IReadOnlyList<Point2D>> rings) {
            if (rings == null || rings.Count == 0) {
                return System.Array.Empty<Point2D[]>();
            }

            var outers = new List<Point2D[]>();
            var holes = new List<Point2D[]>();
            foreach (var ring in rings) {
                if (ring == null || ring.Count < 3) {
                    continue;
                }
                var simplified = Simplify(ring);
                if (simplified.Length < 3) {
                    continue;
                }
                var signedArea = SignedArea(simplified);
                // A ring with near-zero area is neither solid nor hole and is skipped.
                if (System.Math.Abs(signedArea) <= AreaToleranceMm2) {
                    continue;
                }
                (signedArea > 0 ? outers : holes).Add(simplified);
            }
            // Holes with no solid ring yield no pieces.
            if (outers.Count == 0) {
                return System.Array.Empty<Point2D[]>();
            }

            var result = new List<Point2D[]>(outers.Count);
            foreach (var outer in outers) {
                // Each hole is carved only from its tightest enclosing outer ring; a hole that no
                // outer ring encloses is dropped.
                var enclosedHoles = holes
                    .Where(hole => Encloses(outer, hole) && IsSmallestEnclosing(outers, outer, hole))
                    .ToArray();
                // The simplified ring is emitted, not the caller's vertices.
                if (enclosedHoles.Length == 0 && IsConvex(outer)) {
                    result.Add(outer);
                    continue;
                }
                SweepIntoTrapezoids(outer, enclosedHoles, result);
            }
            return result;
        }

        /// <summary>Drops collinear and duplicate vertices until no ring edge can be removed.</summary>
        private static Point2D[] Simplify(IReadOnlyList<Point2D> ring) {
            var working = new List<Point2D>(ring.Count);
            foreach (var point in ring) {
                if (working.Count > 0 && (point - working[working.Count - 1]).Length <= DuplicateToleranceMm) {
                    continue;
                }
                working.Add(point);
            }
            // A ring that wraps back onto its first vertex yields a zero-length closing edge;
            // leaving it in the uniform-slab parity pairing below skews which chord pairs with
            // which (and mints a degenerate slab at the closing X).
            while (working.Count > 1 && (working[0] - working[working.Count - 1]).Length <= DuplicateToleranceMm) {
                working.RemoveAt(working.Count - 1);
            }

            var changed = true;
            // Simplification stops at three vertices; a nearly flat triangle is left for the area
            // check to reject.
            while (changed && working.Count > 3) {
                changed = false;
                // The index is not advanced after a removal, so the vertex that moves into slot i
                // is tested against its new neighbours.
                for (var i = 0; i < working.Count && working.Count > 3;) {
                    var previous = working[(i - 1 + working.Count) % working.Count];
                    var current = working[i];
                    var next = working[(i + 1) % working.Count];
                    if (PerpendicularDistance(current, previous, next) <= CollinearToleranceMm) {
                        working.RemoveAt(i);
                        changed = true;
                    }
                    else {
                        i++;
                    }
                }
            }
            return working.ToArray();
        }

        /// <summary>
        /// Emits each maximal slab of the outer ring in [left,right] carved by the holes, using
        /// the unmodified chords as the slab boundaries so piece boundaries still line up to the
        /// exact coordinates of the original polygon edges.
        /// </summary>
        private static void SweepIntoTrapezoids(Point2D[] outer, Point2D[][] holes, List<Point2D[]> result) {
            var edges = new List<SweepEdge>(outer.Length);
            var slabBoundaries = new List<double>(outer.Length);
            CollectEdges(outer, edges, slabBoundaries);
            foreach (var hole in holes) {
                CollectEdges(hole, edges, slabBoundaries);
            }
            // Repeated X values stay in the list and become zero-width slabs, which the width
            // check skips.
            slabBoundaries.Sort();

            // A uniform slab has an even number of crossing edges ORDERED BY Y, whose consecutive
            // pairs are the solid bands. Pairing them in the ring's arbitrary collection order
            // instead could match a hole's floor edge to a neighbouring island's ceiling edge and
            // emit a trapezoid through the hole.
            // A hole sharing a vertical side with the outer ring spans across two slab strips; its
            // edges at the shared boundary are vertical, so each slab still holds an even count.
            var byY = new List<(double Y, SweepEdge Edge)>(edges.Count);
            for (var slab = 0; slab + 1 < slabBoundaries.Count; slab++) {
                var left = slabBoundaries[slab];
                var right = slabBoundaries[slab + 1];
                if (right - left <= LengthToleranceMm) {
                    continue;
                }
                // Every vertex X is a slab boundary, so no edge ends inside a slab; sampling at
                // the midpoint with strict bounds counts only edges spanning the whole slab.
                var mid = (left + right) / 2.0;

                byY.Clear();
                foreach (var edge in edges) {
                    if (edge.MinX < mid && mid < edge.MaxX) {
                        byY.Add((edge.YAt(mid), edge));
                    }
                }
                byY.Sort((first, second) => first.Y.CompareTo(second.Y));

                for (var crossing = 0; crossing + 1 < byY.Count; crossing += 2) {
                    // Crossings pair as (0,1), (2,3) and so on. An outer floor at y=0, hole floor
                    // at 2, hole ceiling at 5 and outer ceiling at 8 give bands [0,2] and [5,8].
                    var piece = BuildTrapezoid(byY[crossing].Edge, byY[crossing + 1].Edge, left, right);
                    if (piece != null) {
                        result.Add(piece);
                    }
                }
            }
        }

        private static void CollectEdges(Point2D[] ring, List<SweepEdge> edges, List<double> slabBoundaries) {
            for (var i = 0; i < ring.Length; i++) {
                var start = ring[i];
                var end = ring[(i + 1) % ring.Length];
                slabBoundaries.Add(start.X);
                // A vertical edge is never added, because YAt would divide by zero on it.
                if (System.Math.Abs(end.X - start.X) > LengthToleranceMm) {
                    edges.Add(new SweepEdge(start, end));
                }
                // A vertical edge contributes its single X boundary and no crossing span.
            }
        }

        // The four corners are generated directly in counter-clockwise order (origin first, then
        // in +X, out +Y, back toward -X); inserting BL->BR, BR->TR, TR->TL, TL->BL in one sequence
        // stays simple by construction. Going through an intermediate corner set and a convex
        // hull instead would not: a slab whose lower edge ends before its upper edge reaching that
        // corner (or vice versa) leaves that corner strictly outside both opposite chords, so the
        // hull of the set tunnels a diagonal past it.
        private static Point2D[] BuildTrapezoid(SweepEdge lower, SweepEdge upper, double left, double right) {
            // With left=0, right=4, lower (0,0)-(4,2) and upper (0,6)-(4,6), the corners are
            // (0,0), (4,2), (4,6), (0,6).
            Point2D[] corners = {
                new Point2D(left, lower.YAt(left)),
                new Point2D(right, lower.YAt(right)),
                new Point2D(right, upper.YAt(right)),
                new Point2D(left, upper.YAt(left)),
            };

            var unique = new List<Point2D>(corners.Length);
            foreach (var corner in corners) {
                // Where both chords meet at a slab end, two corners coincide and the piece becomes
                // a triangle.
                if (unique.Count > 0 && (corner - unique[unique.Count - 1]).Length <= DuplicateToleranceMm) {
                    continue;
                }
                unique.Add(corner);
            }
            while (unique.Count > 1 && (unique[0] - unique[unique.Count - 1]).Length <= DuplicateToleranceMm) {
                unique.RemoveAt(unique.Count - 1);
            }
            if (unique.Count < 3) {
                return null;
            }
            if (System.Math.Abs(SignedArea(unique)) <= AreaToleranceMm2) {
                return null;
            }

            return unique.ToArray();
        }

        private static bool Encloses(Point2D[] outer, Point2D[] hole) {
            // Only the hole's first vertex is tested, so enclosure rests on where that vertex
            // lies.
            return PolygonUnion2D.ContainsPoint([outer], hole[0]);
        }

        /// <summary>True when no OTHER outer ring is strictly smaller yet also encloses the hole, i.e.
        /// this outer is the tightest container, so a hole is carved from one outer ring only.</summary>
        private static bool IsSmallestEnclosing(List<Point2D[]> outers, Point2D[] candidate, Point2D[] hole) {
            var candidateArea = System.Math.Abs(SignedArea(candidate));
            foreach (var other in outers) {
                if (ReferenceEquals(other, candidate)) {
                    continue;
                }
                if (System.Math.Abs(SignedArea(other)) < candidateArea && Encloses(other, hole)) {
                    return false;
                }
            }
            return true;
        }

        private static bool IsConvex(IReadOnlyList<Point2D> polygon) {
            var sign = 0;
            for (var i = 0; i < polygon.Count; i++) {
                var edge1 = polygon[(i + 1) % polygon.Count] - polygon[i];
                var edge2 = polygon[(i + 2) % polygon.Count] - polygon[(i + 1) % polygon.Count];
                var cross = edge1.X * edge2.Y - edge1.Y * edge2.X;
                // Collinear runs are ignored; a ring with no real turn returns false.
                if (System.Math.Abs(cross) <= AreaToleranceMm2) {
                    continue;
                }
                var turn = System.Math.Sign(cross);
                if (sign == 0) {
                    sign = turn;
                }
                else if (turn != sign) {
                    return false;
                }
            }
            return sign != 0;
        }

        private static double SignedArea(IReadOnlyList<Point2D> polygon) {
            double area = 0;
            for (var i = 0; i < polygon.Count; i++) {
                var point = polygon[i];
                var next = polygon[(i + 1) % polygon.Count];
                // Shoelace sum, positive for counter-clockwise: the unit square from (0,0)
                // counter-clockwise sums to 2, so its area is 1.
                area += point.X * next.Y - next.X * point.Y;
            }
            return area * 0.5;
        }

        private static double PerpendicularDistance(Point2D point, Point2D lineStart, Point2D lineEnd) {
            var lineDirection = lineEnd - lineStart;
            var lineLength = lineDirection.Length;
            // With coincident neighbours, the vertex is removed only if it lies within tolerance
            // of them.
            if (lineLength <= DuplicateToleranceMm) {
                return (point - lineStart).Length;
            }

            var toPoint = point - lineStart;
            // This measures distance to the infinite line, so a vertex past either neighbour but
            // on their line also counts as collinear and is removed.
            return System.Math.Abs(lineDirection.X * toPoint.Y - lineDirection.Y * toPoint.X) / lineLength;
        }

        private readonly record struct SweepEdge(Point2D Start, Point2D End) {
            public double MinX => System.Math.Min(Start.X, End.X);
            public double MaxX => System.Math.Max(Start.X, End.X);

            public double YAt(double x) {
                var ratio = (x - Start.X) / (End.X - Start.X);
                return Start.Y + ratio * (End.Y - Start.Y);
            }
        }
    }
}
