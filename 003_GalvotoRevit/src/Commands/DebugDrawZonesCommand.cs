using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Commands;

/// <summary>
/// The debug overlay an Auto Tag run draws when the placement setting DebugDrawZones is on: for every candidate's
/// host, the placement body its zones are built around (bounding box and footprint outlines), as detail lines.
/// </summary>
internal static class DebugDrawZonesCommand
{
    internal static void DrawDebugZonesInPipeline(
        Document document,
        View view,
        IReadOnlyList<PhysicalTagCandidate> candidates,
        PipelineModel pipelineModel,
        IReadOnlyList<RawCollisionElement> collisionElements,
        IReadOnlyList<RawViewObstacle> viewObstacles,
        TagSizeMap tagSizes,
        RuntimeGalvotoSettings config)
    {
        var hosts = candidates.Select(candidate => candidate.ElementId).ToHashSet();
        var geometries = PlacementEngine.BuildElementGeometries(pipelineModel)
            .Where(geometry => hosts.Contains(geometry.ElementId))
            .ToList();
        if (geometries.Count == 0)
        {
            return;
        }

        var z = (view as ViewPlan)?.GenLevel?.Elevation ?? view.Origin.Z;
        using var transaction = new Transaction(document, "Galvoto: Debug Zones");
        try
        {
            transaction.Start();
            foreach (var geometry in geometries)
            {
                var box = geometry.BoundingBox;
                DrawLoop(document, view, z, [new(box.MinX, box.MinY), new(box.MaxX, box.MinY), new(box.MaxX, box.MaxY), new(box.MinX, box.MaxY)]);
                foreach (var polygon in geometry.FootprintPolygons)
                {
                    DrawLoop(document, view, z, polygon);
                }
            }

            transaction.Commit();
        }
        catch (Exception exception)
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }

            Logger.Warn($"DebugDrawZones: the overlay could not be drawn. {exception.Message}");
        }
    }

    private static void DrawLoop(Document document, View view, double zFeet, IReadOnlyList<Point2D> pointsMm)
    {
        for (var i = 0; i < pointsMm.Count; i++)
        {
            var a = pointsMm[i];
            var b = pointsMm[(i + 1) % pointsMm.Count];
            var start = new XYZ(RevitUnitConverter.ToInternalLength(a.X), RevitUnitConverter.ToInternalLength(a.Y), zFeet);
            var end = new XYZ(RevitUnitConverter.ToInternalLength(b.X), RevitUnitConverter.ToInternalLength(b.Y), zFeet);
            if (start.DistanceTo(end) > document.Application.ShortCurveTolerance)
            {
                document.Create.NewDetailCurve(view, Line.CreateBound(start, end));
            }
        }
    }
}
