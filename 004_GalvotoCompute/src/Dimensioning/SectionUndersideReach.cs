namespace Galvoto.Compute.Dimensioning;

/// <summary>Extends an underside face's lateral reach toward the section outline, stopping at the
/// metal the section drew below the face's height.</summary>
public static class SectionUndersideReach
{
	/// <summary>Metal no deeper than this below the face's height does not limit its reach.</summary>
	public const double BelowToleranceMm = 3;

	/// <summary>
	/// Non-underside references come back unchanged. Reach starts at the outline edge or the face
	/// edge, whichever lies farther out, and each drawn line dipping below the floor pulls that
	/// side in, but never inside the face itself.
	/// </summary>
	public static SectionUnderside Widen(
		SectionUnderside underside, IEnumerable<SectionDrawnLine> drawnLines, Placement.Math.Rect2D outline)
	{
		ArgumentNullException.ThrowIfNull(drawnLines);
		if (underside.Target != SectionReferenceTarget.UndersideFace)
		{
			return underside;
		}

		// A face at 1000 gives a floor of 997, so metal between 997 and 1000 does not limit the
		// reach.
		double floor = underside.HeightMm - BelowToleranceMm;
		double left = Math.Min(outline.MinX, underside.LeftMm);
		double right = Math.Max(outline.MaxX, underside.RightMm);
		foreach (var line in drawnLines)
		{
			if (!TryBelow(line.Start, line.End, floor, out double minX, out double maxX))
			{
				continue;
			}

			if (minX <= underside.LeftMm)
			{
				// Example: with the face's left edge at 100, a line below the floor spanning x
				// 40..60 sets the left reach to 60 (unless the outline is tighter). A line
				// spanning 80..120 clamps the left reach to 100.
				left = Math.Max(left, Math.Min(maxX, underside.LeftMm));
			}

			if (maxX >= underside.RightMm)
			{
				right = Math.Min(right, Math.Max(minX, underside.RightMm));
			}
		}

		return underside with { ReachLeftMm = left, ReachRightMm = right };
	}

	private static bool TryBelow(
		Placement.Math.Point2D start, Placement.Math.Point2D end, double floorMm, out double minX, out double maxX)
	{
		minX = maxX = 0;
		bool startBelow = start.Y < floorMm;
		bool endBelow = end.Y < floorMm;
		if (!startBelow && !endBelow)
		{
			return false;
		}

		double startX = start.X, endX = end.X;
		if (startBelow != endBelow)
		{
			// Exactly one end is below the floor here, so the two Y values differ and the division
			// never hits zero.
			double t = (floorMm - start.Y) / (end.Y - start.Y);
			double cross = start.X + (end.X - start.X) * t;
			if (startBelow)
			{
				endX = cross;
			}
			else
			{
				startX = cross;
			}
		}

		minX = Math.Min(startX, endX);
		maxX = Math.Max(startX, endX);
		return true;
	}
}
