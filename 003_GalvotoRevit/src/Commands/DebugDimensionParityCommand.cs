/*
 * A Revit command that, for each trial read from a JSON file, places a temporary dimension from a
 * straight duct to a straight grid and records what Revit drew, then rolls the change back.
 * Execute checks that the file names the active floor plan and document, and exports footprints of
 * the tags already in the view. It also captures the nearby model, then runs Measure once per
 * trial and writes everything to a result JSON. Model feet are turned into millimetres and
 * projected into the view plane through a ViewCoordinateFrame built from the view's own axes, so
 * all output points share one 2D frame.
 */
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public sealed partial class DebugDimensionParityCommand : IExternalCommand
{
    /// <summary>
    /// Revit stores lengths in feet, so 2 ft becomes 609.6 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Web defaults read and write camelCase names and match property names case-insensitively, so
    /// the input file may use camelCase keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record ProbeInput(string Document, long ViewId, Trial[] Trials);
    /// <summary>
    /// Parameter is a normalized station along the duct centerline, and Measure requires it
    /// strictly between 0 and 1. Face anchors on the duct's grid-facing side instead of the whole
    /// duct. TextCenterMm is an optional view-plane target for the dimension text.
    /// </summary>
    private sealed record Trial(
        string Label,
        long DuctId,
        long GridId,
        double Parameter,
        bool Face,
        Point2D? TextCenterMm);

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        // A missing UI document, a non-plan view, or a ViewPlan of another type such as a ceiling
        // plan all stop here before any file is read.
        if (document?.ActiveView is not ViewPlan view || view.ViewType != ViewType.FloorPlan)
        {
            message = "Activate the captured floor plan.";
            return Result.Failed;
        }

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Galvoto", "dimension-playground");
        // A missing file or malformed JSON throws out of Execute rather than returning Failed with
        // a message.
        var input = JsonSerializer.Deserialize<ProbeInput>(
            File.ReadAllText(Path.Combine(root, "native-probe-input.json")), Json);
        // Between 1 and 12 trials are accepted, and the title and view id must match exactly.
        if (input is null
            || input.Document != document.Title
            || input.ViewId != view.Id.GetIdValue()
            || input.Trials.Length is < 1 or > 12)
        {
            message = "The native probe input does not name this document and active view.";
            return Result.Failed;
        }

        var origin = view.Origin;
        var right = view.RightDirection;
        var up = view.UpDirection;
        // Right crossed with up gives the view normal; for a plan with right along X and up along
        // Y it is +Z.
        var toward = right.CrossProduct(up).Normalize();
        var frame = new ViewCoordinateFrame(
            new Point3D(origin.X * MmPerFoot, origin.Y * MmPerFoot, origin.Z * MmPerFoot),
            new Vector3D(right.X, right.Y, right.Z),
            new Vector3D(up.X, up.Y, up.Z),
            new Vector3D(toward.X, toward.Y, toward.Z));
        // Every exported point goes through this projection, so tags, model and trial results are
        // all in view-plane millimetres.
        Point2D Plan(XYZ point) => DrawingSpaceObstacleProjection.ProjectModelFeet(point, frame);

        // Tags are collected before any trial so their exported footprints describe the view as it
        // was.
        var existingTags = new FilteredElementCollector(document, view.Id)
            .OfClass(typeof(IndependentTag)).ToElementIds().ToHashSet();
        var before = Export(document, view, existingTags);
        var beforeMeasurements = before.Captures
            .Select(c => new { Id = c.Key.GetIdValue(), Parts = Parts(c.Value, Plan) })
            .ToArray();
        var model = CaptureNearbyModel(document, view, input.Trials, frame);

        // Every trial rolls back, so the two counts should agree; a difference makes the command
        // return Failed even though the result file is still written.
        int beforeDimensions = CountDimensions(document, view);
        var results = new List<object>();
        foreach (var trial in input.Trials)
        {
            // Each trial is caught on its own, so one bad trial records its exception type and
            // message and the rest still run.
            try
            {
                results.Add(Measure(document, view, trial, frame, Plan));
            }
            catch (Exception exception)
            {
                results.Add(new { trial.Label, Error = exception.GetType().Name + ": " + exception.Message });
            }
        }
        int afterDimensions = CountDimensions(document, view);

        File.WriteAllText(Path.Combine(root, "native-probe-result.json"), JsonSerializer.Serialize(new
        {
            Document = document.Title,
            ViewId = view.Id.GetIdValue(),
            Revit = commandData.Application.Application.VersionNumber,
            Scale = view.Scale,
            Before = beforeDimensions,
            After = afterDimensions,
            ViewTags = existingTags.Count,
            CapturedTags = beforeMeasurements.Length,
            Tags = beforeMeasurements,
            Model = model,
            Trials = results,
        }, Json));

        return afterDimensions == beforeDimensions ? Result.Succeeded : Result.Failed;
    }

    /// <summary>
    /// Measure builds a two-reference dimension from an anchor on the duct to the anchor's
    /// perpendicular foot on the grid axis. It reads back the value, references, text position and
    /// drawn strokes, and always undoes the dimension.
    /// </summary>
    private static object Measure(
        Document doc,
        ViewPlan view,
        Trial trial,
        ViewCoordinateFrame frame,
        Func<XYZ, Point2D> plan)
    {
        if (doc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(trial.DuctId)) is not Duct duct
            || duct.Location is not LocationCurve { Curve: Line ductLine }
            || doc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(trial.GridId)) is not Grid grid
            || grid.Curve is not Line gridLine
            || trial.Parameter is <= 0 or >= 1)
        {
            throw new InvalidOperationException("Expected a straight duct, straight grid, and an interior parameter.");
        }

        var center = ductLine.Evaluate(trial.Parameter, normalized: true);
        var g0 = gridLine.GetEndPoint(0);
        var along = Flat(gridLine.Direction).Normalize();
        // Drops a point perpendicularly onto the grid line in plan and keeps its own Z. For a grid
        // through (0,0) along Y, the point (3,5,z) maps to (0,5,z).
        XYZ ProjectToGridAxis(XYZ point) => new XYZ(g0.X, g0.Y, point.Z)
            + along * Flat(point - g0).DotProduct(along);
        // A horizontal unit vector from the duct station toward the grid; faces are chosen by
        // their normal against it.
        var toward = Flat(ProjectToGridAxis(center) - center).Normalize();
        var anchor = center;
        var anchorReference = new Reference(duct);
        if (trial.Face)
        {
            // ComputeReferences is needed so each face carries a Reference that NewDimension can
            // use.
            var faces = duct.get_Geometry(new Options { ComputeReferences = true, View = view })
                .OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>();
            var width = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).AsDouble();
            // A dot product above .99 keeps faces within about 8 degrees of facing the grid. Each
            // face is hit by projecting a point 10 ft toward the grid, and hits are ranked by how
            // far their plan distance from the centerline is from half the duct width.
            var best = faces.Where(f => f.Reference is not null && f.FaceNormal.DotProduct(toward) > .99)
                .Select(f => new { Reference = f.Reference, Hit = f.Project(center + toward * 10) })
                .Where(x => x.Hit is not null)
                .OrderBy(x => Math.Abs(Flat(x.Hit.XYZPoint - center).GetLength() - width / 2))
                .ToArray();
            // For a 1 ft wide duct the half width is 152.4 mm, so a best hit at 153.5 mm (off by
            // 1.1 mm) is kept, while one off by more than 2 mm throws.
            if (best.Length == 0 || Math.Abs(Flat(best[0].Hit.XYZPoint - center).GetLength() - width / 2) * MmPerFoot > 2)
                throw new InvalidOperationException("No bounded grid-facing metal face at the station.");
            anchorReference = best[0].Reference;
            anchor = best[0].Hit.XYZPoint;
        }

        var measuredEnd = ProjectToGridAxis(anchor);
        var references = new ReferenceArray();
        references.Append(anchorReference);
        references.Append(new Reference(grid));
        // The transaction exists only to let the dimension be created and measured; the finally
        // block always rolls it back.
        using var tx = new Transaction(doc, "Galvoto dimension geometry probe (rollback)");
        tx.Start();
        try
        {
            var dimension = doc.Create.NewDimension(
                view, Line.CreateBound(anchor, measuredEnd), references);
            doc.Regenerate();
            if (trial.TextCenterMm is { } textCenter && dimension.IsTextPositionAdjustable())
            {
                // The desired text point is unprojected at depth 0, and the text moves only along
                // the measurement axis, so the perpendicular part of the target is ignored and Z
                // stays unchanged.
                var desired = frame.UnprojectViewPointToModelMm(textCenter, 0);
                var position = dimension.TextPosition;
                var measurementAxis = Flat(anchor - measuredEnd).Normalize();
                var targetInPlane = new XYZ(desired.X / MmPerFoot, desired.Y / MmPerFoot, position.Z);
                dimension.TextPosition = position
                    + measurementAxis * (targetInPlane - position).DotProduct(measurementAxis);
                doc.Regenerate();
            }
            var after = Export(doc, view, [dimension.Id]).Captures;
            var type = doc.GetElement(dimension.GetTypeId());
            var referenceIds = dimension.References.Cast<Reference>()
                .Select(r => r.ElementId.GetIdValue()).OrderBy(x => x).ToArray();
            // Value can be null, for example on a multi-segment dimension, and then the validity
            // check below fails.
            var valueMm = dimension.Value is { } value ? value * MmPerFoot : (double?)null;
            var expected = anchor.DistanceTo(measuredEnd) * MmPerFoot;
            var captures = RevitDrawnViewBodyExporter
                .CaptureDrawnPoints(doc, view, [dimension.Id.GetIdValue()], frame, false);
            captures.SegmentsByElementId.TryGetValue(
                dimension.Id.GetIdValue(), out var drawnSegments);
            // ReferenceAndValueValid holds only if the sorted reference element ids are exactly
            // the duct and the grid, and the value is positive and within 2 mm of the geometric
            // distance.
            return new
            {
                Label = trial.Label,
                DuctId = trial.DuctId,
                GridId = trial.GridId,
                trial.Parameter,
                Type = type?.Name,
                DimensionId = dimension.Id.GetIdValue(),
                GridPointMm = plan(measuredEnd),
                FacePointMm = plan(anchor),
                ExpectedMm = expected,
                ValueMm = valueMm,
                References = referenceIds,
                ReferenceAndValueValid = referenceIds.SequenceEqual(new[] { trial.DuctId, trial.GridId }.OrderBy(x => x))
                    && valueMm is > 0 and { } v && Math.Abs(v - expected) <= 2,
                ActualTextPositionMm = dimension.IsTextPositionAdjustable() ? plan(dimension.TextPosition) : (Point2D?)null,
                Parts = after.TryGetValue(dimension.Id, out var capture) ? Parts(capture, plan) : null,
                DrawnStrokes = drawnSegments,
            };
        }
        finally
        {
            // This runs even when the body throws; a status other than RolledBack raises an error
            // that Execute records for this trial.
            if (tx.RollBack() != TransactionStatus.RolledBack)
                throw new InvalidOperationException("The native trial did not roll back.");
        }
    }

    /// <summary>
    /// Zeroing Z keeps lengths and dot products in plan only, so elevation differences do not
    /// affect face choice or axes.
    /// </summary>
    private static XYZ Flat(XYZ value) => new(value.X, value.Y, 0);

    private static int CountDimensions(Document doc, View view) => new FilteredElementCollector(doc, view.Id)
        .OfClass(typeof(Dimension)).GetElementCount();

    /// <summary>
    /// A CustomExporter walks the drawn view including annotation objects, and the context collects
    /// captures only for the given element ids.
    /// </summary>
    private static TagFootprintMeasurementExporter.MultiTagFootprintExportContext Export(
        Document doc,
        View view,
        HashSet<ElementId> ids)
    {
        var context = new TagFootprintMeasurementExporter.MultiTagFootprintExportContext(ids, null, null, null);
        using var exporter = new CustomExporter(doc, context)
        {
            Export2DIncludingAnnotationObjects = true,
            IncludeGeometricObjects = true,
        };
        exporter.Export(view);
        return context;
    }

    /// <summary>
    /// Projects each captured text and geometry point set and each stroke into view-plane
    /// millimetres, and keeps the exported text values as they were drawn.
    /// </summary>
    private static object Parts(
        TagFootprintMeasurementExporter.TagFootprintCapture capture,
        Func<XYZ, Point2D> plan) => new
        {
            Text = capture.TextPointSets.Select(points => points.Select(plan).ToArray()).ToArray(),
            Geometry = capture.GeometryPointSets.Select(points => points.Select(plan).ToArray()).ToArray(),
            Strokes = capture.ExportedModelSegments.Select(s => new { Start = plan(s.Start), End = plan(s.End) }).ToArray(),
            Values = capture.ExportedTextValues.ToArray(),
        };
}
