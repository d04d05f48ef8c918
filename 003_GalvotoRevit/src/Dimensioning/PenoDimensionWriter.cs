namespace Galvoto.Revit.Dimensioning;

using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

/// <summary>
/// Draws a peno dimension from a grid to a penetration. Without a chain width the
/// dimension runs from the grid to the peno's centre plane. With a chain width it
/// runs from the grid to both faces of the opening, so the chain shows the
/// grid-to-face distance and the width.
/// <para>
/// The dimension is planned along the direction between the candidate's grid point
/// and reference point, flattened to the view plane. After creation the measured
/// segments are validated against the planned lengths; a dimension that does not
/// measure back is deleted and the failure logged.
/// </para>
/// </summary>
internal static class PenoDimensionWriter
{
    /// <summary>
    /// Revit's internal lengths are in feet. The plan works in millimetres, so 1 ft converts to
    /// 304.8 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    internal static (DimensionWriteStatus Status, long? ElementId, string Detail, bool Retry) WriteOne(
        Document document,
        ViewPlan view,
        ViewCoordinateFrame frame,
        DimensionType? type,
        DimensionValueSizes? font,
        DimensionSearchProfile profile,
        DimensionRequest request,
        RankedDimensionCandidate candidate,
        Reference gridReference)
    {
        // The first member must be a PenoMember, or the cast throws.
        PenoMember first = (PenoMember)request.MembersInOrder[0];
        FamilyInstance? target = document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(first.ElementId)) as FamilyInstance;
        if (target?.Location is not LocationPoint location)
        {
            // Retry is false: a peno that is no longer placed will not be found on a later pass
            // either.
            return Skip(DimensionWriteStatus.NoReference, null, "The peno is no longer a placed family instance.", false);
        }

        XYZ modelPoint = location.Point;
        // Planned drawing points are unprojected at the peno's own view depth, so the grid and
        // reference points land at the peno's height.
        double depthMm = frame.GetViewDepthMm(new Point3D(
            modelPoint.X * MmPerFoot, modelPoint.Y * MmPerFoot, modelPoint.Z * MmPerFoot));

        XYZ Model(Point2D drawingMm)
        {
            Point3D point = frame.UnprojectViewPointToModelMm(drawingMm, depthMm);
            return new XYZ(point.X / MmPerFoot, point.Y / MmPerFoot, point.Z / MmPerFoot);
        }

        // Measured along the planned grid-to-peno direction, flattened to the view plane.
        XYZ origin = Model(candidate.ReferencePointMm);
        XYZ gridPoint = Model(candidate.GridPointMm);
        // Z is dropped so that the measured direction and the expected length lie in the plan.
        XYZ direction = Flat(origin - gridPoint);
        double expectedMm = direction.GetLength() * MmPerFoot;
        // Below 1 mm the direction cannot be normalised meaningfully. Retry keeps its default of
        // true here.
        if (expectedMm <= 1.0)
        {
            return Skip(DimensionWriteStatus.NoReference, null,
                "The planned peno and grid points coincide.");
        }

        // From here on, direction is a unit vector, so scaling it by a length in feet gives an
        // offset of that length.
        direction = direction.Normalize();
        ReferenceArray references = new();
        references.Append(gridReference);
        XYZ far = origin;
        DimensionChainTail? tail = null;
        // With a width, the reference order is grid, lower face, upper face. That gives two
        // segments, grid-to-face and width.
        if (first.ChainWidthMm is double width)
        {
            tail = candidate.Chain;

            // A width candidate must carry the room the layout kept for the width value.
            if (tail is null)
            {
                return Skip(DimensionWriteStatus.ValidationFailed, null,
                    "The layout kept no room for the width value.", false);
            }

            (Reference lowerFace, Reference upperFace)? faces =
                PenoDimensionCapture.FacesAcross(target!, view, direction);
            if (faces is null)
            {
                return Skip(DimensionWriteStatus.NoReference, null,
                    "The peno has no faces across the measured direction.", false);
            }

            references.Append(faces.Value.lowerFace);
            references.Append(faces.Value.upperFace);
            // The line must reach past the far face. For example, a width of 300 mm extends it by
            // 300 / 304.8 ≈ 0.984 ft beyond the reference point.
            far = origin + direction * (width / MmPerFoot);
        }
        else
        {
            Reference? centerFace = PenoDimensionCapture.CentreAcross(target!, direction);
            if (centerFace is null)
            {
                return Skip(DimensionWriteStatus.NoReference, null,
                    "The peno has no centre plane across the measured direction.", false);
            }

            references.Append(centerFace);
        }

        Dimension? dimension;
        try
        {
            // The end point takes the grid point's Z, so the dimension line stays level in the
            // view.
            Line line = Line.CreateBound(gridPoint, new XYZ(far.X, far.Y, gridPoint.Z));
            using AutoTagPerformanceDiagnosticsLogger.TimingScope nativeWrite =
                AutoTagPerformanceDiagnosticsLogger.BeginTiming("dim.write.peno.newDimension");
            dimension = type is null
                ? document.Create.NewDimension(view, line, references)
                : document.Create.NewDimension(view, line, references, type);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            // These failures keep the default retry of true.
            return Skip(DimensionWriteStatus.RevitRejected, null, exception.Message);
        }

        if (dimension is null)
        {
            return Skip(DimensionWriteStatus.RevitRejected, null, "Revit returned no dimension.");
        }

        // The dimension is regenerated before validation, so its references, segments and values
        // reflect the new element.
        document.Regenerate();
        ElementKey gridKey = DimensionTargetCapture.ElementOf(gridReference);
        string? problem = Validate(dimension, first.Id, gridKey, gridPoint, expectedMm, first.ChainWidthMm);
        if (problem is not null)
        {
            // A dimension that does not measure back is deleted, so no wrong dimension stays in
            // the view.
            document.Delete(dimension.Id);
            Logger.Warn(
                $"{nameof(PenoDimensionWriter)}: {request.RequestId} peno {first.ElementId} → grid {request.Grid.ElementId}: {problem}");
            return Skip(DimensionWriteStatus.ValidationFailed, null, problem);
        }

        DimensionFootprint footprint = DimensionFootprint.Of(candidate);

        // A width chain places each segment's value on its own; otherwise the single
        // value is placed as for any other dimension.
        if (tail is DimensionChainTail chainTail)
        {
            PlaceChainText(dimension, frame, footprint, chainTail, gridPoint, profile, font,
                showLeader: candidate.TextPastGrid || chainTail.Slot == DimensionChainTextSlot.PastFarFace);
        }
        else
        {
            DimensionWriter.PlaceText(dimension, frame, footprint, profile, font, candidate.TextPastGrid);
        }
        // A null detail marks success.
        return (DimensionWriteStatus.Created, RevitApiCompatibilityExtensions.GetIdValue(dimension.Id), null, true);
    }

    /// <summary>
    /// Checks a created peno dimension. Without a width the general dimension check
    /// applies. With a width the dimension must reference the grid once and the peno
    /// twice, and hold two segments: the one nearest the grid must measure the
    /// expected grid-to-face distance, the other the width, each within 2 mm.
    /// Returns a description of the problem, or null when the dimension is sound.
    /// </summary>
    internal static string? Validate(
        Dimension dimension,
        ElementKey peno,
        ElementKey grid,
        XYZ gridPoint,
        double expectedMm,
        double? widthMm)
    {
        if (widthMm is null)
        {
            return DimensionWriter.Validate(dimension, peno, grid, expectedMm);
        }

        // There must be exactly three references: the grid once and the peno twice. Duplicate or
        // missing references fail here.
        ElementKey[] keys = [.. dimension.References.Cast<Reference>().Select(DimensionTargetCapture.ElementOf)];
        if (keys.Length != 3
            || keys.Count(id => id == grid) != 1
            || keys.Count(id => id == peno) != 2)
        {
            return "references [" + string.Join(", ", keys) + "], expected the grid and two peno faces";
        }

        (DimensionSegment spanning, DimensionSegment innermost)? pair = Segments(dimension, gridPoint);
        if (pair is null)
        {
            return $"has {dimension.Segments.Size} segments, expected 2";
        }

        // The grid-to-face segment is checked first. Only the first failure is reported.
        return Segment(pair.Value.spanning, expectedMm, "grid to face")
            ?? Segment(pair.Value.innermost, widthMm.Value, "width");
    }

    /// <summary>
    /// Places the values of a width chain's two segments: the grid-to-face value
    /// against the planned footprint, the width value against the chain tail's own
    /// footprint. If the leader setting did not hold, it is applied again and the
    /// text positions are restored.
    /// </summary>
    private static void PlaceChainText(Dimension dimension, ViewCoordinateFrame frame,
        DimensionFootprint planned, DimensionChainTail tail, XYZ gridPoint,
        DimensionSearchProfile profile, DimensionValueSizes? font, bool showLeader)
    {
        (DimensionSegment spanning, DimensionSegment innermost)? pair = Segments(dimension, gridPoint);
        // Segments whose text cannot be moved keep Revit's default placement.
        if (pair is null || !pair.Value.spanning.IsTextPositionAdjustable()
            || !pair.Value.innermost.IsTextPositionAdjustable())
        {
            return;
        }

        DimensionType? chainType = dimension.DimensionType;
        Func<double, string?>? format = chainType is null
            ? null
            : DimensionValueLength.TextFor(dimension.Document, chainType);
        // The leader is set before the text is positioned, because the positions are computed with
        // the leader state in place.
        dimension.HasLeader = showLeader;

        Point2D gridMm = planned.GridPointMm;
        pair.Value.spanning.TextPosition =
            DimensionWriter.TextPosition(pair.Value.spanning.TextPosition, Value(pair.Value.spanning, format),
                frame, planned, profile, font);

        // The width value is placed against the chain tail: from the grid to the
        // tail's far point, around the tail's text centre and text length.
        DimensionFootprint innermostPlanned = new(gridMm, tail.FarPointMm, tail.TextCenterMm, TextLengthMm: tail.TextLengthMm);
        pair.Value.innermost.TextPosition =
            DimensionWriter.TextPosition(pair.Value.innermost.TextPosition, Value(pair.Value.innermost, format),
                frame, innermostPlanned, profile, font);

        // If the leader setting did not hold, it is applied again. Toggling the leader can move
        // the values, so the positions just computed are put back where they moved.
        if (dimension.HasLeader != showLeader)
        {
            (XYZ first, XYZ second) = (pair.Value.spanning.TextPosition, pair.Value.innermost.TextPosition);
            dimension.HasLeader = showLeader;
            if (!pair.Value.spanning.TextPosition.IsAlmostEqualTo(first))
            {
                pair.Value.spanning.TextPosition = first;
            }
            if (!pair.Value.innermost.TextPosition.IsAlmostEqualTo(second))
            {
                pair.Value.innermost.TextPosition = second;
            }
        }
    }

    /// <summary>
    /// The dimension's two segments as (spanning, innermost), ordered by the distance
    /// of their origins from the grid point in the view plane.
    /// </summary>
    private static (DimensionSegment Spanning, DimensionSegment Innermost)? Segments(
        Dimension dimension, XYZ gridPoint)
    {
        if (dimension.Segments.Size != 2)
        {
            return null;
        }

        // The segment whose origin lies nearest the grid point in the plan is taken as the
        // grid-to-face segment. The other is taken as the width.
        DimensionSegment[] ordered = [.. dimension.Segments.Cast<DimensionSegment>()
            .OrderBy(segment => Flat(segment.Origin - gridPoint).GetLength())];
        return (ordered[0], ordered[1]);
    }

    private static XYZ Flat(XYZ value) => new(value.X, value.Y, 0.0);

    internal static (DimensionWriteStatus Status, long? ElementId, string Detail, bool Retry) Skip(
        DimensionWriteStatus status, long? id = null, string? detail = null, bool retry = true)
        => (status, id, detail, retry);

    internal static string? Segment(DimensionSegment segment, double plannedMm, string name)
    {
        double? value = segment.Value;
        // The tolerance is 2 mm either way. A segment of 1.0 ft reads as 304.8 mm, which passes
        // against a plan of 303 mm (off by 1.8 mm) but fails against 302 mm. A segment with no
        // value always fails and is reported as 0 mm.
        return value is null || Math.Abs(value.Value * MmPerFoot - plannedMm) > 2.0
            ? $"{name} measures {(value ?? 0.0) * MmPerFoot:0.#} mm, planned {plannedMm:0.#} mm"
            : null;
    }

    private static string? Value(DimensionSegment segment, Func<double, string?>? format)
    {
        double? value = segment.Value;
        // Without a dimension type or a segment value, no text is passed, and placement works
        // without the value's length.
        return value is null || format is null ? null : format(value.Value * MmPerFoot);
    }
}
