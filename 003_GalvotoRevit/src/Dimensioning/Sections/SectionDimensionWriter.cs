using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Dimensioning.Sections;

/// Write of a section dimension plan: each request's level + measured-element pair; every failure becomes an outcome.
internal static class SectionDimensionWriter
{
	public const string TransactionName = "Galvoto: Dimension heights in section";
	/// <summary>
	/// Revit's internal length unit is the foot; 3048 mm becomes 10 ft.
	/// </summary>
	const double MmPerFoot = 304.8;

	public static IReadOnlyList<DimensionWriteOutcome> Write(
		Document document,
		ViewSection view,
		ViewCoordinateFrame frame,
		SectionDimensionPlan plan,
		DimensionPlacementAttempts attempts,
		bool lockCancelBeforeCommit)
	{
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentNullException.ThrowIfNull(frame);
		// ToDictionary throws on a duplicate RequestId, and the lookup below throws if the layout
		// returns a request absent from the plan.
		var runsById = plan.Runs.ToDictionary(run => run.Request.RequestId, StringComparer.Ordinal);
		return DimensionWriter.WriteBatch(
			document, view, TransactionName, attempts,
			commit: true, lockCancelBeforeCommit,
			(type, font, request, candidate) => WriteOne(document, view, frame, type, font, attempts.Profile, runsById[request.RequestId], candidate));
	}

	static (DimensionWriteStatus, long?, string?, bool) WriteOne(
		Document document,
		ViewSection view,
		ViewCoordinateFrame frame,
		DimensionType? type,
		DimensionValueSizes font,
		DimensionSearchProfile profile,
		SectionDimensionRun run,
		RankedDimensionCandidate candidate)
	{
		var gridId = run.Request.Grid.ElementId;
		var piece = SectionDimensionPlanner.PieceAt(run, candidate.StationMm);
		// The horizontal grid or level; gone if the user deletes it between layout and write.
		if (document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(gridId)) is not Level level
			|| document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(piece.ElementId)) is not { } element)
			return WriteRejected(DimensionWriteStatus.NoReference, detail: "The level or measured element is no longer in the document.", retry: false);
		// A level without a plane reference is referenced as an element.
		var levelReference = level.GetPlaneReference() ?? new Reference(level);
		// A Centreline target references the whole element; an UndersideFace target needs a downward
		// face found at the candidate's station.
		var face = piece.Underside.Target == SectionReferenceTarget.Centreline
			? new(element)
			: SectionFaceResolver.FindMatchingFace(element, view, frame, piece.Underside, candidate.StationMm);
		if (face is null)
			return WriteRejected(
				DimensionWriteStatus.NoReference, retry: true,
				detail: $"No downward planar face on element {piece.ElementId} at {piece.Underside.HeightMm:0.#} mm.");

		// Both anchors share the block's station, so the segment is a horizontal arrow in the view.
		var fromOnPlane = OnViewPlane(candidate.GridPointMm);
		var toOnPlane = OnViewPlane(candidate.ReferencePointMm);
		var distanceMm = (candidate.ReferencePointMm - candidate.GridPointMm).Length;
		// Anchors within 1 mm leave no measurable distance and too short a segment for
		// Line.CreateBound.
		if (distanceMm <= 1.0)
			return WriteRejected(DimensionWriteStatus.NoReference, detail: "The planned level and underside points coincide.");

		var references = new ReferenceArray();
		references.Append(levelReference);
		references.Append(face);
		Autodesk.Revit.DB.Dimension? dimension;
		try
		{
			var segment = Line.CreateBound(fromOnPlane, toOnPlane);
			dimension = type is null
				? document.Create.NewDimension(view, segment, references)
				: document.Create.NewDimension(view, segment, references, type);
		}
		// Revit may refuse the pair at creation time (an unusable reference): report it, never throw through the transaction.
		catch (Autodesk.Revit.Exceptions.ApplicationException exception)
		{
			return WriteRejected(DimensionWriteStatus.RevitRejected, retry: true, detail: exception.Message);
		}
		if (dimension is null)
			return WriteRejected(DimensionWriteStatus.RevitRejected, retry: true, detail: "Revit returned no dimension.");

		// Regenerate so the new dimension's geometry and value are current before Validate
		// compares them with the planned distance.
		document.Regenerate();
		var rejection = DimensionWriter.Validate(
			dimension,
			new ElementKey(piece.ElementId, 0L),
			new ElementKey(gridId, 0L),
			distanceMm);
		// A rejected dimension is deleted and logged.
		if (rejection is not null)
		{
			// Deleting inside the open transaction keeps the rejected dimension out of the commit.
			document.Delete(dimension.Id);
			Galvoto.Compute.Logging.Logger.Warn($"SectionDimensionWriter: {run.Request.RequestId} element {piece.ElementId} → level {gridId}: {rejection}");
			return WriteRejected(DimensionWriteStatus.ValidationFailed, retry: true, detail: rejection);
		}
		DimensionWriter.PlaceText(dimension, frame, DimensionFootprint.Of(candidate), profile, font, showLeader: false);
		// The tuple follows WriteRejected's order: status, dimension id, detail, then the final
		// flag.
		return (DimensionWriteStatus.Created, dimension.Id.GetIdValue(), null, true);

		XYZ OnViewPlane(Point2D drawingMm)
		{
			// Depth 0.0 places the point on the view plane itself.
			var model = frame.UnprojectViewPointToModelMm(drawingMm, 0.0);
			return new XYZ(model.X / MmPerFoot, model.Y / MmPerFoot, model.Z / MmPerFoot);
		}
	}

	/// <summary>
	/// Retry defaults to true, so a caller must pass false to rule it out.
	/// </summary>
	internal static (DimensionWriteStatus, long?, string?, bool) WriteRejected(DimensionWriteStatus status, long? id = null, string? detail = null, bool retry = true)
		=> (status, id, detail, retry);
}
