using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Pipeline.ViewVisuals;

namespace Galvoto.Revit.Commands;

public sealed partial class DebugDrawnLinesCacheCompareCommand
{
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Brings the kept drawing's paper segments into the export's drawing frame (view millimetres),
    /// so both sides are compared in one frame.
    /// </summary>
    private static void AddPaperSegments(
        ViewVisualSegmentBuffer segments,
        ViewVisualsFrame visuals,
        ViewCoordinateFrame frame,
        List<DrawnSegment> list)
    {
        byte[] bytes = segments.RawBytes;
        for (int i = 0; i < segments.SegmentCount; i++)
        {
            int at = i * ViewVisualSegmentBuffer.BytesPerSegment;
            list.Add(new DrawnSegment(
                ToDrawing(BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4)),
                ToDrawing(BitConverter.ToSingle(bytes, at + 8), BitConverter.ToSingle(bytes, at + 12))));
        }

        Point2D ToDrawing(float x, float y)
        {
            XYZ model = visuals.PaperToModel(x, y, XYZ.Zero);
            return frame.ProjectModelPointToViewMm(new Point3D(model.X * MmPerFoot, model.Y * MmPerFoot, model.Z * MmPerFoot));
        }
    }
}
