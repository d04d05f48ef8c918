namespace Galvoto.Compute.Dimensioning;

/// <summary>Classifies a selected duct work piece and states its underside reference: connector
/// contact on fittings and open ends, the lowest exposed object face otherwise.</summary>
public static class SectionUndersideRules
{
	/// <summary>Faces narrower than this are not considered on fittings, ducts and open-end
	/// accessories.</summary>
	public const double MinFittingFaceWidthMm = 20;

	/// <summary>Faces narrower than this are not considered when the lowest band of a piece of
	/// equipment, or of a fitting without horizontal rectangular connectors, is taken.</summary>
	public const double MinEquipmentFaceWidthMm = 50;

	/// <summary>A face joins a connector when it lies no more than this above the connector's
	/// airway bottom.</summary>
	public const double ConnectorFaceMatchMm = 3;

	/// <summary>Faces farther than this below a connector's airway bottom do not join it.</summary>
	public const double MaxBodyBelowAirwayMm = 100;

	/// <summary>How far sideways a face may lie from a connector's airway bottom and still join
	/// it.</summary>
	public const double ConnectorFaceReachMm = 150;

	/// <summary>Connector sizes within this of each other count as the same.</summary>
	public const double SameSizeToleranceMm = 1;

	/// <summary>A connector is horizontal when its vertical axis component is at most this, and
	/// vertical when it exceeds one minus this.</summary>
	public const double AxisTolerance = 0.05;

	/// <summary>
	/// A transition counts as a duct only when it has exactly two connectors of matching shape and
	/// size.
	/// </summary>
	public static SectionElementKind FittingKind(
		SectionFittingPart part, IReadOnlyList<SectionConnector> connectors) =>
		part switch
		{
			SectionFittingPart.Transition when HasSameSizeConnectors(connectors) => SectionElementKind.Duct,
			SectionFittingPart.Branch => SectionElementKind.Branch,
			_ => SectionElementKind.Fitting
		};

	/// <summary>
	/// Unions and fittings whose connectors all stand vertical get no underside, and the faces are
	/// never fetched for them. Faces that pass the 20 mm filter must also be 50 mm wide for the
	/// lowest-band path.
	/// </summary>
	public static IReadOnlyList<SectionUnderside> Fitting(
		SectionFittingPart part, IReadOnlyList<SectionConnector> connectors,
		Func<IReadOnlyList<SectionFace>> faces)
	{
		ArgumentNullException.ThrowIfNull(connectors);
		ArgumentNullException.ThrowIfNull(faces);

		// AllVertical is false for an empty list, so a fitting with no connectors still goes on to
		// its faces.
		if (part == SectionFittingPart.Union || AllVertical(connectors))
		{
			return [];
		}

		IReadOnlyList<SectionFace> solid = Wide(faces(), MinFittingFaceWidthMm);
		if (solid.Count == 0)
		{
			return [];
		}

		var horizontal = HorizontalRectangular(connectors).ToArray();
		return horizontal.Length > 0
			? MetalAtConnectors(horizontal, solid)
			: LowestBand(solid, MinEquipmentFaceWidthMm);
	}

	/// <summary>
	/// Only unconnected horizontal rectangular ports mark an open end. Without one, the faces are
	/// never fetched.
	/// </summary>
	public static IReadOnlyList<SectionUnderside> OpenEndAccessory(
		IReadOnlyList<SectionConnector> connectors, Func<IReadOnlyList<SectionFace>> faces)
	{
		ArgumentNullException.ThrowIfNull(connectors);
		ArgumentNullException.ThrowIfNull(faces);

		var free = HorizontalRectangular(connectors).Where(connector => !connector.IsConnected).ToArray();
		if (free.Length == 0)
		{
			return [];
		}

		IReadOnlyList<SectionFace> solid = Wide(faces(), MinFittingFaceWidthMm);
		return solid.Count == 0 ? [] : MetalAtConnectors(free, solid);
	}

	public static IReadOnlyList<SectionUnderside> RectangularDuct(IReadOnlyList<SectionFace> faces) =>
		LowestBand(faces, MinFittingFaceWidthMm);

	public static IReadOnlyList<SectionUnderside> Equipment(IReadOnlyList<SectionFace> faces) =>
		LowestBand(faces, MinEquipmentFaceWidthMm);

	public static bool HasSameSizeConnectors(IReadOnlyList<SectionConnector> connectors)
	{
		static bool Same(double left, double right) => Math.Abs(left - right) <= SameSizeToleranceMm;
		ArgumentNullException.ThrowIfNull(connectors);
		if (connectors is not [var first, var second] || first.Shape != second.Shape)
		{
			return false;
		}

		return first.Shape switch
		{
			SectionConnectorShape.Round => Same(first.RadiusMm, second.RadiusMm),
			SectionConnectorShape.Rectangular or SectionConnectorShape.Oval =>
				Same(first.WidthMm, second.WidthMm) && Same(first.HeightMm, second.HeightMm),
			_ => false
		};
	}

	/// <summary>
	/// Returns -1 when no face lies within 2 mm of the underside height. Candidates are ranked in
	/// this order: overlapping the span (within 0.5 mm), spanning it, a smaller rounded height gap,
	/// nearer to the station, then wider. An earlier face wins a full tie.
	/// </summary>
	public static int FindMatchingFaceIndex(
		SectionUnderside underside, double stationMm, IReadOnlyList<SectionFace> faces)
	{
		ArgumentNullException.ThrowIfNull(faces);
		// A face spans the underside when it is as wide as the underside, or as the minimum
		// fitting face width where that is less.
		double requiredFaceWidth = Math.Min(underside.RightMm - underside.LeftMm, MinFittingFaceWidthMm);
		int best = -1;
		bool bestOverlapsSpan = false;
		bool bestSpansUnderside = false;
		double bestHeightGapMm = double.PositiveInfinity;
		double bestDistanceMm = double.PositiveInfinity;
		double bestWidthMm = double.NegativeInfinity;
		for (int index = 0; index < faces.Count; index++)
		{
			var face = faces[index];
			double heightGapMm = Math.Abs(face.HeightMm - underside.HeightMm);
			// The tiny excess keeps a gap of exactly 2 mm from being dropped by floating-point
			// noise.
			if (heightGapMm > 2.000001)
			{
				continue;
			}

			bool overlaps = face.LeftMm <= underside.RightMm + 0.5
				&& face.RightMm >= underside.LeftMm - 0.5;
			bool spans = face.WidthMm >= requiredFaceWidth - 1e-6;
			// Rounded to 0.1 mm, so gaps of 1.02 and 1.04 tie and distance decides between them.
			double height = Math.Round(heightGapMm, 1);
			double distance = DistanceToRange(stationMm, face.LeftMm, face.RightMm);
			if (best < 0 ||
				(overlaps != bestOverlapsSpan ? overlaps :
				spans != bestSpansUnderside ? spans :
				height != bestHeightGapMm ? height < bestHeightGapMm :
				distance != bestDistanceMm ? distance < bestDistanceMm :
				face.WidthMm > bestWidthMm))
			{
				best = index;
				bestOverlapsSpan = overlaps;
				bestSpansUnderside = spans;
				bestHeightGapMm = height;
				bestDistanceMm = distance;
				bestWidthMm = face.WidthMm;
			}
		}

		return best;
	}

	/// <summary>
	/// Each connector keeps its widest joining face, with the lower one winning on equal width. The
	/// chosen faces then merge by height.
	/// </summary>
	private static IReadOnlyList<SectionUnderside> MetalAtConnectors(
		IReadOnlyList<SectionConnector> connectors, IReadOnlyList<SectionFace> faces)
	{
		var matched = new List<SectionFace>();
		foreach (var connector in connectors)
		{
			var bottom = connector.AirwayBottomMm;
			var candidates = faces
				.Where(face => FaceJoinsConnector(face, bottom.Y)
					&& DistanceToRange(bottom.X, face.LeftMm, face.RightMm) <= ConnectorFaceReachMm)
				.Where(face =>
				{
					double distanceHere = DistanceToRange(bottom.X, face.LeftMm, face.RightMm);
					// Skip a face when another connector, at a height more than 2 mm away, also
					// joins it and lies nearer sideways. This leaves the face to that closer port.
					return !connectors.Any(other =>
						Math.Abs(other.AirwayBottomMm.Y - bottom.Y) > 2
						&& FaceJoinsConnector(face, other.AirwayBottomMm.Y)
						&& DistanceToRange(other.AirwayBottomMm.X, face.LeftMm, face.RightMm) < distanceHere);
				})
				.OrderByDescending(face => face.WidthMm)
				.ThenBy(face => face.HeightMm)
				.ToArray();
			if (candidates.Length > 0)
			{
				matched.Add(candidates[0]);
			}
		}

		var undersides = new List<SectionUnderside>();
		foreach (var face in matched.OrderBy(face => face.HeightMm).ThenBy(face => face.LeftMm))
		{
			// Faces come lowest first, so each underside's height is its lowest face. Example:
			// faces at 1000, 1002 and 1003 give two undersides. 1000 and 1002 merge, and 1003 is 3
			// mm from 1000.
			int existing = undersides.FindIndex(underside => Math.Abs(underside.HeightMm - face.HeightMm) <= 2);
			if (existing < 0)
			{
				undersides.Add(Face(face.LeftMm, face.RightMm, face.HeightMm));
			}
			else
			{
				var current = undersides[existing];
				undersides[existing] = Face(
					Math.Min(current.LeftMm, face.LeftMm),
					Math.Max(current.RightMm, face.RightMm),
					Math.Min(current.HeightMm, face.HeightMm));
			}
		}

		return undersides;
	}

	private static IReadOnlyList<SectionUnderside> LowestBand(IReadOnlyList<SectionFace> faces, double minWidthMm)
	{
		var wide = Wide(faces, minWidthMm);
		if (wide.Count == 0)
		{
			return [];
		}

		double lowest = wide.Min(face => face.HeightMm);
		// Example: faces at 800 (x 0..300) and 801.5 (x 250..600) give one underside from 0 to 600
		// at 800.
		var band = wide.Where(face => face.HeightMm <= lowest + 2).ToArray();
		return [Face(band.Min(face => face.LeftMm), band.Max(face => face.RightMm), lowest)];
	}

	private static IReadOnlyList<SectionFace> Wide(IReadOnlyList<SectionFace> faces, double minWidthMm)
	{
		ArgumentNullException.ThrowIfNull(faces);
		return faces.Where(face => face.WidthMm >= minWidthMm).ToArray();
	}

	private static IEnumerable<SectionConnector> HorizontalRectangular(IReadOnlyList<SectionConnector> connectors)
	{
		ArgumentNullException.ThrowIfNull(connectors);
		return connectors.Where(connector =>
			connector.Shape == SectionConnectorShape.Rectangular
			&& connector.AxisVertical <= AxisTolerance);
	}

	private static bool AllVertical(IReadOnlyList<SectionConnector> connectors) =>
		connectors.Count > 0 && connectors.All(connector => connector.AxisVertical > 1 - AxisTolerance);

	/// <summary>
	/// Example: an airway bottom at 500 accepts faces from 400 to 503 inclusive.
	/// </summary>
	private static bool FaceJoinsConnector(SectionFace face, double airwayBottomY) =>
		face.HeightMm <= airwayBottomY + ConnectorFaceMatchMm
		&& face.HeightMm >= airwayBottomY - MaxBodyBelowAirwayMm;

	private static SectionUnderside Face(double leftMm, double rightMm, double heightMm) =>
		new(leftMm, rightMm, heightMm, SectionReferenceTarget.UndersideFace);

	/// <summary>
	/// Zero anywhere inside the range, ends included; expects min &lt;= max.
	/// </summary>
	public static double DistanceToRange(double value, double min, double max) =>
		value < min ? min - value : value > max ? value - max : 0;
}
