using Autodesk.Revit.DB;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Adapters.Geometry;
using static System.RevitApiCompatibilityExtensions;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Placement geometry for selected elements that the tagging mapping does not cover, so debug
/// commands can still index and draw them. Each is read as a generic obstacle: its plan outline
/// in the view and its model bounding box.
/// </summary>
internal static class DebugSelectedGeometryBuilder
{
    public static IReadOnlyList<ElementPlacementGeometry> BuildUnmappedSelectedGeometry(
        IServiceProvider services,
        RuntimeGalvotoSettings config,
        RawViewContext viewContext,
        Document doc,
        View view,
        ICollection<ElementId> selectedElementIds,
        IReadOnlySet<long> coveredElementIds)
    {
        var outlines = services.GetRequiredService<IPlanOutlineExtractor>();
        var raws = new List<RawCollisionElement>();
        foreach (var id in selectedElementIds)
        {
            if (coveredElementIds.Contains(id.GetIdValue()) || doc.GetElement(id) is not { } element)
            {
                continue;
            }

            var bbox = RevitUnitConverter.ToMmBoundingBox(element.get_BoundingBox(null));
            if (bbox is null)
            {
                continue;
            }

            RawPoint? start = null, end = null, origin = null;
            if (element.Location is LocationCurve { Curve: { } curve })
            {
                start = RevitUnitConverter.ToMmPoint(curve.GetEndPoint(0));
                end = RevitUnitConverter.ToMmPoint(curve.GetEndPoint(1));
            }
            else if (element.Location is LocationPoint point)
            {
                origin = RevitUnitConverter.ToMmPoint(point.Point);
            }

            raws.Add(new RawCollisionElement(
                ElementKey.Host(id.GetIdValue()),
                ElementGroup.GenericModel,
                element.Category?.Name ?? element.Name,
                start!,
                end!,
                null,
                null,
                null,
                bbox,
                null,
                origin!,
                null!,
                null!,
                outlines.Extract(element, view)));
        }

        return CollisionGeometryBuilder.BuildAll(raws);
    }
}
