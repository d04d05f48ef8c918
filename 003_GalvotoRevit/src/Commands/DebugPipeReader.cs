/*
 * Turns the user's picked Revit pipes into pipe grouping inputs in millimetres for debugging. Each
 * pipe gets its endpoints, diameter, system abbreviation, mid-height elevation and the thickness
 * of its first insulation. Riser and slope flags come from the supplied angle limits. Only the
 * active view's scale and view direction go into the view context used by the riser test. A
 * separate helper picks the text note type with the smallest text size.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Commands;

internal static class DebugPipeReader
{
    public static List<PipeGroupingInput> ReadPipes(
        Document doc,
        IList<Reference> pickedRefs,
        PipeAngleLimits pipeAngles)
    {
        var inputs = new List<PipeGroupingInput>();
        var vd = doc.ActiveView.ViewDirection;
        // Only Scale and ViewDirection come from the view; the crop box and the up and right
        // directions are null, and the view id and type are empty.
        var viewContext = new RawViewContext(
            ViewId: 0L, ViewType: "", Scale: doc.ActiveView.Scale, IsCropped: false,
            CropBox: null!, CutPlaneElevation: null,
            ViewDirection: new RawPoint(vd.X, vd.Y, vd.Z),
            UpDirection: null!, RightDirection: null!);

        foreach (var r in pickedRefs)
        {
            var elem = doc.GetElement(r.ElementId);
            // Picked elements that are not pipes, or pipes without a curve location, are skipped
            // silently, so the result can be shorter than pickedRefs.
            if (elem is not Pipe pipe) continue;
            var lc = pipe.Location as LocationCurve;
            if (lc is null) continue;

            var start = lc.Curve.GetEndPoint(0);
            var end = lc.Curve.GetEndPoint(1);

            var insulation = TryGetPipeInsulationThicknessMm(doc, pipe.Id);

            inputs.Add(new PipeGroupingInput(
                ElementId: Galvoto.Compute.Elements.ElementKey.Host(pipe.Id.GetIdValue()),
                StartPoint: ToMmPoint(start),
                EndPoint: ToMmPoint(end),
                DiameterMm: RevitUnitConverter.ToMm(
                    pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0d),
                SystemAbbreviation: pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SYSTEM_TYPE_PARAM)?.AsString() ?? string.Empty,
                CenterElevationMm: RevitUnitConverter.ToMm((start.Z + end.Z) / 2))
            {
                // Both tests receive the same millimetre endpoints, but only the riser test also
                // uses the view direction.
                InsulationThicknessMm = insulation,
                IsThroughViewContinuation = pipeAngles.IsRiser(
                    new RawPoint(RevitUnitConverter.ToMm(start.X), RevitUnitConverter.ToMm(start.Y), RevitUnitConverter.ToMm(start.Z)),
                    new RawPoint(RevitUnitConverter.ToMm(end.X), RevitUnitConverter.ToMm(end.Y), RevitUnitConverter.ToMm(end.Z)), viewContext),
                IsSloped = pipeAngles.IsSloped(
                    new RawPoint(RevitUnitConverter.ToMm(start.X), RevitUnitConverter.ToMm(start.Y), RevitUnitConverter.ToMm(start.Z)),
                    new RawPoint(RevitUnitConverter.ToMm(end.X), RevitUnitConverter.ToMm(end.Y), RevitUnitConverter.ToMm(end.Z))),
            });
        }
        return inputs;
    }

    /// <summary>
    /// Returns the thickness of the first insulation element that is a PipeInsulation. It returns
    /// null when there is none, and also when the Revit lookup throws, because the exception is
    /// swallowed.
    /// </summary>
    private static double? TryGetPipeInsulationThicknessMm(Document doc, ElementId hostId)
    {
        try
        {
            foreach (var id in InsulationLiningBase.GetInsulationIds(doc, hostId))
            {
                var insulation = doc.GetElement(id) as PipeInsulation;
                if (insulation is not null)
                    return RevitUnitConverter.ToMm(insulation.Thickness);
            }
        }
        catch
        { }
        return null;
    }

    private static Galvoto.Compute.Elements.Point3D ToMmPoint(XYZ point)
        => new(RevitUnitConverter.ToMm(point.X), RevitUnitConverter.ToMm(point.Y), RevitUnitConverter.ToMm(point.Z));

    /// <summary>
    /// Returns InvalidElementId when the document has no text note types.
    /// </summary>
    public static ElementId GetSmallestTextNoteTypeId(Document doc)
    {
        var types = new FilteredElementCollector(doc)
            .OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>()
            .ToList();

        // A type without a TEXT_SIZE parameter sorts as double.MaxValue, so it is chosen only when
        // no type reports a size.
        if (types.Count == 0) return ElementId.InvalidElementId;

        // Pick smallest text height as default for debug notes
        var smallest = types
            .OrderBy(t => t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
            .First();

        return smallest.Id;
    }
}
