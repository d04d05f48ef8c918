using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Dimensioning.Sections;

/// <summary>
/// Reads the downward-facing planar faces of an element in drawing millimetres, so each run can be
/// measured against its own underside (see <see cref="SectionUndersideRules"/>). Family instances are
/// walked through their symbol geometry; other elements fall back to their model geometry at the
/// view's detail level when the view's geometry yields no face. Solids styled as insulation or
/// lining are skipped.
/// </summary>
internal static class SectionFaceResolver
{
    // solids styled as insulation or lining are not the element's own underside
    private static readonly HashSet<long> InsulationOrLiningCategoryIds = new() {
        -2008067L,
        -2008068L,
        -2008063L,
        -2008064L,
        (long)BuiltInCategory.OST_DuctInsulations,
        (long)BuiltInCategory.OST_DuctLinings,
        -2008073L,
        -2008070L,
        (long)BuiltInCategory.OST_PipeInsulations,
    };

    /// <summary>
    /// A face counts as downward only when its normalised Z is at most -0.99, which is within about
    /// 8 degrees of straight down (acos 0.99 ≈ 8.1°).
    /// </summary>
    private const double DownwardNormalZ = -0.99;
    /// <summary>
    /// Faces whose projected left-to-right span is under 5 drawing millimetres are dropped as
    /// slivers.
    /// </summary>
    private const double MinFaceWidthMm = 5.0;

    /// <summary>all downward-facing planar faces of an element, in view-drawing millimetres</summary>
    public static IReadOnlyList<SectionDownwardFace> DownwardFaces(Element element, View view, ViewCoordinateFrame frame)
    {
        // References must be computed here, because faces without a Reference are skipped later
        // and a dimension cannot attach to them.
        GeometryElement? geometry = element.get_Geometry(new Options { ComputeReferences = true, View = view });
        if (geometry is null)
        {
            // With no geometry there is no face to pick, so FindMatchingFace returns null for this
            // element.
            return Array.Empty<SectionDownwardFace>();
        }

        List<SectionDownwardFace> faces = new();

        // family instances carry their faces in nested symbol geometry. Every other element collects
        // from its own geometry, and if that yields nothing the model geometry is queried at the
        // view's detail level.
        if (element is FamilyInstance)
        {
            // Family instances get no model-geometry fallback, so an empty result stays empty.
            CollectFromFamilyGeometry(element.Document, geometry, Transform.Identity, frame, faces);
        }
        else
        {
            CollectFromSolids(element.Document, geometry, Transform.Identity, frame, faces);

            if (faces.Count == 0)
            {
                // This second query has no View, so it returns model geometry at the view's detail
                // level instead of the view's own geometry.
                GeometryElement? model = element.get_Geometry(new Options { ComputeReferences = true, DetailLevel = view.DetailLevel });
                if (model is not null)
                {
                    CollectFromSolids(element.Document, model, Transform.Identity, frame, faces);
                }
            }
        }

        return faces;
    }

    /// <summary>The downward face the underside rule picks for this element at this station.</summary>
    public static Reference? FindMatchingFace(Element element, View view, ViewCoordinateFrame frame, SectionUnderside underside, double stationMm)
    {
        IReadOnlyList<SectionDownwardFace> faces = DownwardFaces(element, view, frame);
        if (faces.Count == 0)
        {
            return null;
        }

        // The pure faces keep the same order as the downward faces, so the index the rule returns
        // maps straight back into faces.
        SectionFace[] pure = faces.Select(face => new SectionFace(face.LeftMm, face.RightMm, face.HeightMm)).ToArray();
        int winner = SectionUndersideRules.FindMatchingFaceIndex(underside, stationMm, pure);
        // A negative index means the rule matched no face at this station.
        return winner < 0 ? null : faces[winner].Reference;
    }

    private static void CollectFromFamilyGeometry(
        Document document,
        GeometryElement geometry,
        Transform outerTransform,
        ViewCoordinateFrame frame,
        List<SectionDownwardFace> output)
    {
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is GeometryInstance geometryInstance)
            {
                GeometryElement? symbolGeometry = geometryInstance.GetSymbolGeometry();
                if (symbolGeometry != null)
                {
                    // The outer transform is applied after the instance's own, so nested symbol
                    // geometry ends up in model coordinates at any depth.
                    Transform composedTransform = outerTransform.Multiply(geometryInstance.Transform);
                    CollectFromFamilyGeometry(document, symbolGeometry, composedTransform, frame, output);
                }
                continue;
            }

            // Solids with no faces are skipped before the insulation check, which would otherwise
            // look up their style for nothing.
            if (geometryObject is not Solid solid || solid.Faces.Size <= 0)
            {
                continue;
            }

            CollectSolidFaces(document, solid, outerTransform, frame, output);
        }
    }

    private static void CollectFromSolids(Document document, GeometryElement geometry, Transform transform, ViewCoordinateFrame frame, List<SectionDownwardFace> output)
    {
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is not Solid solid || solid.Faces.Size <= 0)
            {
                continue;
            }

            CollectSolidFaces(document, solid, transform, frame, output);
        }
    }

    private static void CollectSolidFaces(
        Document document,
        Solid solid,
        Transform transform,
        ViewCoordinateFrame frame,
        List<SectionDownwardFace> output)
    {
        if (IsInsulationOrLining(document, solid))
        {
            return;
        }

        foreach (PlanarFace face in solid.Faces.OfType<PlanarFace>())
        {
            if (face.Reference is null)
            {
                continue;
            }

            // OfVector ignores the transform's translation, so only rotation or scale reach the
            // normal, and the Z test below normalises it first.
            XYZ normal = transform.OfVector(face.FaceNormal);
            // A zero-length normal cannot be normalised, so the face is skipped.
            if (normal.GetLength() <= 1e-9)
            {
                continue;
            }
            // a normal pointing nearly straight down marks an underside; compare the normalised Z so
            // slightly tilted faces still count.
            if (normal.Normalize().Z > DownwardNormalZ)
            {
                continue;
            }

            Mesh? mesh = face.Triangulate();
            if (mesh is null || mesh.Vertices.Count == 0)
            {
                continue;
            }

            // X keeps the full span of the projected vertices, while the height is their plain
            // mean, for example Y values 100, 100 and 102 give 100.67.
            double minLeft = double.PositiveInfinity;
            double maxRight = double.NegativeInfinity;
            double heightSum = 0;
            int heightCount = 0;

            foreach (XYZ vertex in mesh.Vertices)
            {
                XYZ worldPoint = transform.OfPoint(vertex);
                Point2D drawingPoint = DrawingSpaceObstacleProjection.ProjectModelFeet(worldPoint, frame);
                if (drawingPoint.X < minLeft)
                {
                    minLeft = drawingPoint.X;
                }
                if (drawingPoint.X > maxRight)
                {
                    maxRight = drawingPoint.X;
                }

                heightSum += drawingPoint.Y;
                heightCount++;
            }

            // The span is compared in the same drawing millimetres that the projection returns.
            if (heightCount <= 0 || maxRight - minLeft < MinFaceWidthMm)
            {
                continue;
            }

            output.Add(new SectionDownwardFace(face.Reference, minLeft, maxRight, heightSum / heightCount));
        }
    }

    private static bool IsInsulationOrLining(Document document, Solid solid)
    {
        // A solid with no graphics style, or a style that cannot be found, is treated as the
        // element's own geometry and keeps its faces.
        if (solid.GraphicsStyleId == ElementId.InvalidElementId
            || document.GetElement(solid.GraphicsStyleId) is not GraphicsStyle style)
        {
            return false;
        }

        Category? category = style.GraphicsStyleCategory;
        if (category is null)
        {
            return false;
        }

        if (InsulationOrLiningCategoryIds.Contains(category.Id.GetIdValue()))
        {
            return true;
        }

        // a subcategory matches through its parent category.
        Category? parent = category.Parent;
        // Only the direct parent is checked, so a category nested two levels below a listed one
        // does not match.
        return parent is not null && InsulationOrLiningCategoryIds.Contains(parent.Id.GetIdValue());
    }
}
