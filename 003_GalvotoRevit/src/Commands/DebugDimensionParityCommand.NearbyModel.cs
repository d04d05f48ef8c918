using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Commands;

public sealed partial class DebugDimensionParityCommand
{
    /// <summary>
    /// The ducts and grids the trials name, in view millimetres, so the playground can rebuild the
    /// trials' model without Revit. Ids that no longer resolve to a straight duct or grid are left out.
    /// </summary>
    private static object CaptureNearbyModel(Document doc, ViewPlan view, Trial[] trials, ViewCoordinateFrame frame)
    {
        Point2D Plan(XYZ point) => DrawingSpaceObstacleProjection.ProjectModelFeet(point, frame);

        var ducts = trials.Select(trial => trial.DuctId).Distinct()
            .Select(id => doc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(id)))
            .OfType<Duct>()
            .Where(duct => duct.Location is LocationCurve { Curve: Line })
            .Select(duct =>
            {
                var line = (Line)((LocationCurve)duct.Location).Curve;
                return new
                {
                    Id = duct.Id.GetIdValue(),
                    Start = Plan(line.GetEndPoint(0)),
                    End = Plan(line.GetEndPoint(1)),
                    WidthMm = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() * MmPerFoot,
                };
            })
            .ToArray();
        var grids = trials.Select(trial => trial.GridId).Distinct()
            .Select(id => doc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(id)))
            .OfType<Grid>()
            .Where(grid => grid.Curve is Line)
            .Select(grid => new
            {
                Id = grid.Id.GetIdValue(),
                grid.Name,
                Start = Plan(grid.Curve.GetEndPoint(0)),
                End = Plan(grid.Curve.GetEndPoint(1)),
            })
            .ToArray();
        return new { ViewId = view.Id.GetIdValue(), Ducts = ducts, Grids = grids };
    }
}
