using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>One triangle with its Lambert intensity.</summary>
/// <param name="A">The triangle's first vertex.</param>
/// <param name="B">The triangle's second vertex.</param>
/// <param name="C">The triangle's third vertex.</param>
/// <param name="Brightness">Ambient 0.45 plus diffuse 0.55 times max(0, N.L).</param>
public readonly record struct ShadedFacet(
    PreviewPoint A,
    PreviewPoint B,
    PreviewPoint C,
    double Brightness);

/// <summary>One triangle and the silhouette edges anchored to it.</summary>
/// <param name="Facet">The triangle and its brightness.</param>
/// <param name="Edges">The visible boundary edges anchored to this triangle.</param>
public readonly record struct ShadedStep(
    ShadedFacet Facet,
    IReadOnlyList<(PreviewPoint, PreviewPoint)> Edges);

/// <summary>The baked shaded portrait.</summary>
/// <param name="Steps">The triangles in Painter order.</param>
public sealed record ShadedPicture(IReadOnlyList<ShadedStep> Steps)
{
    /// <summary>The empty picture.</summary>
    public static ShadedPicture Empty { get; } = new ShadedPicture([]);

    /// <summary>True when there are no steps.</summary>
    public bool IsEmpty => Steps.Count == 0;
}

/// <summary>Turns a tessellated mesh into a shaded pixel portrait:
/// back-face cull against the view line, paint far to near, one directional light
/// at Ambient 0.45 + Diffuse 0.55 times max(0, N.L), hard silhouette along
/// boundary edges.</summary>
public static class ShadedModelPicture
{
    /// <summary>
    /// Ambient and Diffuse sum to 1.0, so brightness stays between 0.45 (side turned from the
    /// light) and 1.0 (facing it head on).
    /// </summary>
    private const double Ambient = 0.45;
    private const double Diffuse = 0.55;

    /// <summary>
    /// Fixed light in model axes, normalized from length √3.6 ≈ 1.90 so N.L is a true cosine.
    /// </summary>
    private static readonly MeshVector Light =
        Unit(new MeshVector(0.2, -1.0, 1.6));

    /// <summary>
    /// Callers pass only non-zero vectors; a zero length would give NaN components.
    /// </summary>
    private static MeshVector Unit(MeshVector vector)
    {
        var length = vector.Length;

        return new MeshVector(vector.X / length, vector.Y / length, vector.Z / length);
    }

    /// <summary>The mesh's own front direction for the fixed front-top-right portrait:
    /// Revit-model coordinates run x east, y north, z up, so the isometric
    /// vector (1,-1,1) turns toward the viewer, who looks along -(1,-1,1).</summary>
    public static MeshVector Toward { get; } = Unit(new MeshVector(1.0, -1.0, 1.0));

    /// <summary>Bakes steps of <paramref name="points"/>/<paramref name="facets"/> into a
    /// <paramref name="pixelSize"/>-square portrait with a
    /// <paramref name="marginRatio"/> margin.</summary>
    public static ShadedPicture Paint(
        IReadOnlyList<MeshVector> points,
        IReadOnlyList<MeshFacet> facets,
        int pixelSize,
        double marginRatio)
    {
        if (pixelSize <= 0 || points.Count == 0)
        {
            return ShadedPicture.Empty;
        }

        var toward = Toward;
        var reference = new MeshVector(0.0, 0.0, 1.0);
        var right = Unit(reference.Cross(toward));
        // Toward and right are orthogonal unit vectors, so up needs no normalizing.
        var up = toward.Cross(right);

        // Front-facing triangles only, each carrying depth and brightness.
        var kept = new List<(MeshFacet Facet, MeshVector Normal, double Depth)>(facets.Count);
        var minimumX = double.PositiveInfinity;
        var minimumY = double.PositiveInfinity;
        var maximumX = double.NegativeInfinity;
        var maximumY = double.NegativeInfinity;

        foreach (var facet in facets)
        {
            if (facet.A == facet.B || facet.B == facet.C || facet.C == facet.A)
            {
                continue;
            }

            var a = points[facet.A];
            var b = points[facet.B];
            var c = points[facet.C];
            var raw = (b - a).Cross(c - a);
            if (raw.Length < 1e-12)
            {
                continue;
            }

            var normal = Unit(raw);
            // Winding is ignored: the normal is turned toward the viewer so each triangle is lit
            // on the side that is seen.
            if (normal.Dot(toward) < 0.0)
            {
                normal = -normal;
            }

            // Depth is the centroid's distance along Toward; a larger value means nearer the
            // viewer, so the ascending sort paints far to near.
            kept.Add((facet, normal, (a.Dot(toward) + b.Dot(toward) + c.Dot(toward)) / 3.0));

            // Bounds come only from kept triangles, so points no kept facet uses do not affect
            // framing.
            foreach (var vertex in new[] { a, b, c })
            {
                var pictureX = vertex.Dot(right);
                var pictureY = vertex.Dot(up);
                minimumX = Math.Min(minimumX, pictureX);
                maximumX = Math.Max(maximumX, pictureX);
                minimumY = Math.Min(minimumY, pictureY);
                maximumY = Math.Max(maximumY, pictureY);
            }
        }

        // The larger side sets the scale so the picture keeps its aspect ratio; !(extent > 0.0)
        // also rejects NaN.
        var extent = Math.Max(maximumX - minimumX, maximumY - minimumY);
        if (kept.Count == 0 || !(extent > 0.0))
        {
            return ShadedPicture.Empty;
        }

        // Example: pixelSize 200 and marginRatio 0.1 leave 160 pixels across; an extent of 8 gives
        // scale 20.
        var scale = pixelSize * (1.0 - 2.0 * marginRatio) / extent;
        var centreX = (minimumX + maximumX) / 2.0;
        var centreY = (minimumY + maximumY) / 2.0;

        // Picture y is subtracted because pixel rows grow downward.
        PreviewPoint ToPicture(MeshVector point) => new PreviewPoint(
            pixelSize / 2.0 + (point.Dot(right) - centreX) * scale,
            pixelSize / 2.0 - (point.Dot(up) - centreY) * scale);

        // Painter order: deepest first, ties in mesh order (stable sort).
        var order = Enumerable.Range(0, kept.Count)
            .OrderBy(index => kept[index].Depth)
            .ToList();
        // rank maps a kept index to its paint position.
        var rank = new int[kept.Count];
        for (var position = 0; position < order.Count; position++)
        {
            rank[order[position]] = position;
        }

        // Which painted step draws each edge last, i.e. which one the silhouette rides.
        var anchor = new Dictionary<(int, int), int>();
        for (var index = 0; index < kept.Count; index++)
        {
            var facet = kept[index].Facet;
            foreach (var edge in new[] { Key(facet.A, facet.B), Key(facet.B, facet.C), Key(facet.C, facet.A) })
            {
                // A shared edge keeps the highest rank, the step painted last, so its outline is
                // not painted over by the neighbouring triangle.
                if (!anchor.TryGetValue(edge, out var existing) || rank[index] > existing)
                {
                    anchor[edge] = rank[index];
                }
            }
        }

        // Indexed by paint position, not kept index; a null slot means that step has no edges.
        var edgesByStep = new List<(PreviewPoint, PreviewPoint)>?[kept.Count];
        foreach (var (start, end) in MeshOutline.Edges(
            points,
            kept.Select(item => item.Facet).ToList(),
            toward,
            smoothSurface: false))
        {
            // Only edges whose pair matches an anchor key, smaller index first, are attached to a
            // step.
            if (anchor.TryGetValue((start, end), out var position))
            {
                (edgesByStep[position] ??= []).Add((ToPicture(points[start]), ToPicture(points[end])));
            }
        }

        // Painter order: deepest first.
        var steps = new ShadedStep[order.Count];
        for (var position = 0; position < order.Count; position++)
        {
            var (facet, normal, _) = kept[order[position]];
            var brightness = Ambient + (Diffuse * Math.Max(0.0, normal.Dot(Light)));
            steps[position] = new ShadedStep(
                new ShadedFacet(
                    ToPicture(points[facet.A]),
                    ToPicture(points[facet.B]),
                    ToPicture(points[facet.C]),
                    brightness),
                (IReadOnlyList<(PreviewPoint, PreviewPoint)>?)edgesByStep[position] ?? []);
        }

        return new ShadedPicture(steps);
    }

    /// <summary>
    /// Orders the pair so (7, 3) and (3, 7) share the key (3, 7).
    /// </summary>
    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
}
