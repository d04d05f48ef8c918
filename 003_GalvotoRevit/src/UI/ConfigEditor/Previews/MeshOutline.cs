/*
 * Picks which edges of a triangle mesh to draw as preview lines. Edges turns each usable facet
 * into a unit normal and files its three sides under the edge's sorted index pair, so facets
 * sharing an edge meet in one list. An edge with exactly two sides is kept when IsOutline finds a
 * crease or a silhouette against viewDirection; an edge with one side, or three or more, is kept
 * only when smoothSurface is false. Sorting makes the output order repeatable.
 */
namespace Galvoto.Revit.UI.ConfigEditor.Previews {
    public readonly record struct MeshFacet(
        int A,
        int B,
        int C,
        MeshVector? NormalA = null,
        MeshVector? NormalB = null,
        MeshVector? NormalC = null);

    public static partial class MeshOutline {
        /// <summary>
        /// Cosine of about 41.4 degrees; without corner normals, faces whose normals agree more
        /// closely than this form no crease.
        /// </summary>
        public const double CreaseCos = 0.75;
        public const double SameNormalCos = 0.98;
        const double EdgeOnTolerance = 1e-9;

        public static IReadOnlyList<(int From, int To)> Edges(
            IReadOnlyList<MeshVector> points, IReadOnlyList<MeshFacet> facets,
            MeshVector viewDirection, bool smoothSurface) {
            var sides = new Dictionary<(int, int), List<Side>>();
            foreach (var f in facets) {
                // Facets that repeat an index, or whose cross product is shorter than 1e-12, have
                // no usable normal and add no sides.
                if (f.A == f.B || f.B == f.C || f.C == f.A) continue;
                var raw = (points[f.B] - points[f.A]).Cross(points[f.C] - points[f.A]);
                var n = raw.Length;
                if (n < 1e-12) continue;
                var normal = new MeshVector(raw.X / n, raw.Y / n, raw.Z / n);
                AddSide(sides, f.A, f.NormalA, f.B, f.NormalB, normal);
                AddSide(sides, f.B, f.NormalB, f.C, f.NormalC, normal);
                AddSide(sides, f.C, f.NormalC, f.A, f.NormalA, normal);
            }
            var edges = new List<(int, int)>();
            foreach (var (edge, list) in sides) {
                var outline = list.Count == 2
                    ? IsOutline(list[0], list[1], viewDirection, smoothSurface)
                    : !smoothSurface;
                if (outline) edges.Add(edge);
            }
            edges.Sort();
            return edges;
        }

        static bool IsOutline(
            Side first, Side second, MeshVector viewDirection, bool smoothSurface) {
            var left = first.Normal;
            var right = second.Normal;
            // Flipping one normal when the two point apart keeps the result independent of facet
            // winding.
            if (left.Dot(right) < 0) right = -right;
            var hardEdge = smoothSurface ||
                (first.HasCornerNormals && second.HasCornerNormals
                    ? SameSurface(first.FromNormal!.Value, second.FromNormal!.Value)
                        && SameSurface(first.ToNormal!.Value, second.ToNormal!.Value)
                    : left.Dot(right) > CreaseCos);
            // A false flag, possible only when smoothSurface is false, means differing corner
            // normals at an end or a bend past CreaseCos, and such an edge is always drawn.
            if (!hardEdge) return true;
            // Otherwise only a silhouette is drawn: one face toward and one away from the view, or
            // either edge-on, gives a product of zero or less.
            return Facing(left, viewDirection) * Facing(right, viewDirection) <= 0;
        }

        static bool SameSurface(MeshVector a, MeshVector b)
            => System.Math.Abs(a.Dot(b)) >= SameNormalCos * a.Length * b.Length;

        static double Facing(MeshVector normal, MeshVector viewDirection) {
            var dot = normal.Dot(viewDirection);
            return System.Math.Abs(dot) < EdgeOnTolerance ? 0 : dot;
        }

        static void AddSide(
            Dictionary<(int, int), List<Side>> sides, int from, MeshVector? fromNormal,
            int to, MeshVector? toNormal, MeshVector facetNormal) {
            // Corner normals are stored in key order, so FromNormal on both sides belongs to the
            // same vertex; side 7 to 3 goes under (3, 7) with its normals swapped.
            var side = from < to
                ? new Side(facetNormal, fromNormal, toNormal)
                : new Side(facetNormal, toNormal, fromNormal);
            var edge = from < to ? (from, to) : (to, from);
            if (!sides.TryGetValue(edge, out var list))
                sides[edge] = list = new List<Side>(2);
            list.Add(side);
        }

        readonly partial record struct Side(MeshVector Normal, MeshVector? FromNormal,
            MeshVector? ToNormal)
        {
            public bool HasCornerNormals => FromNormal.HasValue && ToNormal.HasValue;
        }
    }
}
