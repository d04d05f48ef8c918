using System;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>
/// The view-volume part of the crop filter. An element is drawn only when its height
/// range overlaps the view's range and its paper-space extent overlaps the visible crop.
///
/// <para>
/// Why it exists at all: the paper-rect crop bounds the view in X and Y, but a plan
/// view has no cropped *height* - a model line 3 m below the cut plane projects into
/// the same crop as one 0.3 m above, and would otherwise be drawn.
/// </para>
///
/// <para>
/// The test is the element's conservative box in <i>paper</i> space - axis-aligned over
/// the eight corners of its 3-D bounding box - which has no false negatives: when in
/// doubt the element is kept. The height range runs from the view depth to the cut plane
/// of a plan view's <c>ViewRange</c>. Views without one are not limited in height.
/// </para>
/// </summary>
internal readonly struct ViewVolume
{
    private readonly PaperRect _crop;
    private readonly double _minZ;
    private readonly double _maxZ;

    private ViewVolume(PaperRect crop, double minZ, double maxZ)
    {
        _crop = crop;
        _minZ = minZ;
        _maxZ = maxZ;
    }

    /// <summary>The view's cut-plane height range, taken from <c>ViewRange</c> (bottom up).</summary>
    public static ViewVolume Of(View view, ViewVisualsFrame? frame, PaperRect crop)
    {
        // Infinite bounds leave the height open, so views without a plan range, or with an
        // unlimited or missing level, drop nothing on height.
        double minZ = double.NegativeInfinity;
        double maxZ = double.PositiveInfinity;

        if (view is ViewPlan plan)
        {
            try
            {
                PlanViewRange range = plan.GetViewRange();
                // An unresolved plane keeps the open bound on that side instead of falling back to
                // zero.
                minZ = Height(plan.Document, range, PlanViewPlane.ViewDepthPlane) ?? minZ;
                maxZ = Height(plan.Document, range, PlanViewPlane.CutPlane) ?? maxZ;
                // Keeps minZ <= maxZ so the overlap test in MayDraw stays a simple range check
                // even if the depth plane sits above the cut plane.
                if (minZ > maxZ)
                {
                    (minZ, maxZ) = (maxZ, minZ);
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // no view range on this view - nothing to enforce
            }
        }

        return new ViewVolume(crop, minZ, maxZ);
    }

    private static double? Height(Document doc, PlanViewRange range, PlanViewPlane plane)
    {
        ElementId id = range.GetLevelId(plane);
        // Either id means there is no level to measure from, so this side has no bound.
        if (id == PlanViewRange.Unlimited || id == ElementId.InvalidElementId)
        {
            return null;
        }

        if (doc.GetElement(id) is not Level level)
        {
            return null;
        }

        // A level at 10 ft with a 4 ft offset gives 14 ft, in internal feet.
        return level.ProjectElevation + range.GetOffset(plane);
    }

    /// <summary>Whether the element with this id may be drawn at all.</summary>
    public bool MayDraw(Document doc, View view, ViewVisualsFrame? frame, long id)
    {
        Element e = doc.GetElement(RevitApiCompatibilityExtensions.CreateElementId(id));
        BoundingBoxXYZ box = e?.get_BoundingBox(view);
        // A missing element or one with no box in this view is kept, so the filter has no false
        // negatives.
        return box is null || MayDraw(frame, box);
    }

    /// <summary>The raw-box overload, for callers that already hold one.</summary>
    public bool MayDraw(ViewVisualsFrame? frame, BoundingBoxXYZ box)
    {
        // Box corners are in the box's own coordinates, and a null transform means they are
        // already in model space.
        Transform t = box.Transform ?? Transform.Identity;

        // 3-D extent first - independent of the frame, and the cheap part.
        double loZ = double.MaxValue;
        double hiZ = double.MinValue;
        // All eight corners are transformed because, under a rotating transform, the lowest and
        // highest Z can come from any corner.
        foreach (double x in new[] { box.Min.X, box.Max.X })
        {
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
            {
                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                {
                    double cz = t.OfPoint(new XYZ(x, y, z)).Z;
                    loZ = Math.Min(loZ, cz);
                    hiZ = Math.Max(hiZ, cz);
                }
            }
        }

        // Tolerance in feet, the internal unit.
        const double Eps = 1e-6;
        // Eps widens the range on both sides, so an element lying exactly on the cut or depth
        // plane is kept.
        if (hiZ < _minZ - Eps || loZ > _maxZ + Eps)
        {
            return false;
        }

        // With no frame or no crop there is nothing to test in paper space, so the element is
        // kept.
        if (frame is null || _crop.IsEmpty)
        {
            return true;
        }

        // Paper extent over all eight corners.
        PaperRect box2 = PaperRect.Empty;
        foreach (double x in new[] { box.Min.X, box.Max.X })
        {
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
            {
                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                {
                    (double px, double py) = frame.ToPaper(t.OfPoint(new XYZ(x, y, z)));
                    box2 = box2.Include(px, py);
                }
            }
        }

        // Intersects counts shared edges, so an element touching the crop border is kept.
        return box2.Intersects(_crop);
    }
}
