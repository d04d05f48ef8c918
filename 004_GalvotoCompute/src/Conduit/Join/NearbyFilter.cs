using System;
using System.Collections.Generic;
using System.Linq;
namespace Galvoto.Compute.Conduit.Join;

/// <summary>What the panel draws around the selection: every piece within
/// <see cref="ClearanceMm"/> of where the joined conduit will run, not every mesh in
/// the file. The joined path is the conduits' own centrelines carried through the plan,
/// plus the span each one runs from its reference point.</summary>
public static class NearbyFilter
{
	private const double ArcStepDegrees = 15;
	private const double BoxSampleMm = 100;
	private const double AxisStepMm = 100;

	/// <summary>A metre either side of the joined path.</summary>
	public const double ClearanceMm = 1000;

	/// <summary>How far along each selected conduit from its chosen reference point the
	/// joined path reaches.</summary>
	public const double EndReachMm = 1000;

	/// <summary>The two stretches the joined path starts from: each conduit from the point
	/// the detection joins it at, along itself towards its far end.</summary>
	/// <param name="first"></param>
	/// <param name="second"></param>
	/// <param name="detection"></param>
	/// <returns></returns>
	public static IReadOnlyList<PreviewAxis> Focus(PreviewConduit first, PreviewConduit second, JoinDetection detection)
	{
		return [EndStretch(first, detection.A.Point),
			EndStretch(second, detection.B.Point)];
	}

	/// <param name="scene"></param>
	/// <param name="plan">the planned joint, when the panel has resolved one, else null</param>
	/// <returns>The axes the nearby filter tests proximity against, and the panel draws
	/// as the joined run: the two stretches, then the planned joint's centreline, its
	/// arcs as chords.</returns>
	public static IReadOnlyList<PreviewAxis> Path(PreviewScene scene, JoinPlan plan)
	{
		var path = new List<PreviewAxis>(scene.Focus);
		if (plan is null)
			return path;
		// Every planned centreline axis takes the first conduit's radius.
		var radius = scene.First.DiameterMm / 2;
		foreach (var piece in plan.Centerline)
		{
			switch (piece)
			{
				case CenterlineLine line:
					path.Add(new PreviewAxis(line.Start, line.End, radius));
					break;
				case CenterlineArc arc:
					var points = ArcPoints(arc).ToList();
					for (var i = 0; i + 1 < points.Count; i++)
						path.Add(new PreviewAxis(points[i], points[i + 1], radius));
					break;
			}
		}
		return path;
	}

	/// <summary>The mesh's clearance from the joined path: from its centreline when it
	/// has one, else from its bounding box, a distance the sampling can only
	/// over-estimate. The radii are taken off the measurement, so the clearance speaks
	/// for the pipe's wall as well as its axis.</summary>
	public static double DistanceMm(PreviewMesh mesh, IReadOnlyList<PreviewAxis> path)
	{
		var nearest = double.MaxValue;
		foreach (var held in path)
		{
			var measured = mesh.Axis is { } axis
				? SegmentDistance(held.Start, held.End, axis.Start, axis.End) - axis.RadiusMm
				: SegmentBoxDistance(held.Start, held.End, mesh.Min, mesh.Max);
			// Negative when the walls overlap. An empty path returns double.MaxValue, so nothing
			// is near.
			nearest = Math.Min(nearest, measured - held.RadiusMm);
		}
		return nearest;
	}

	/// <summary>
	/// The meshes of <see cref="PreviewScene.Nearby"/> within <paramref name="clearanceMm"/>
	/// of the joined path, each with the span of its centreline that runs near it.
	/// <paramref name="clearanceMm"/> beside <see cref="ClearanceMm"/> is for tests that
	/// pin the rule down without building a long run of conduit first.
	/// </summary>
	/// <param name="scene"></param>
	/// <param name="plan"></param>
	/// <param name="clearanceMm"></param>
	/// <returns></returns>
	public static IReadOnlyList<NearbyPiece> Near(PreviewScene scene, JoinPlan plan, double clearanceMm = ClearanceMm)
	{
		var path = Path(scene, plan);
		// The mesh filter and the span bound measure differently, so a passing mesh may still find
		// no step within the clearance.
		return scene.Nearby.Where(mesh => DistanceMm(mesh, path) <= clearanceMm)
			.Select(mesh => Piece(mesh, path, clearanceMm)).ToList();
	}

	/// <summary>
	/// Where along the mesh's own centreline it comes within the clearance of the
	/// joined path, keeping one step of slack each side. A mesh without a centreline
	/// is kept whole. When no step is within the clearance, the nearest step is kept.
	/// </summary>
	/// <param name="piece"></param>
	/// <param name="path"></param>
	/// <param name="clearanceMm"></param>
	/// <returns></returns>
	private static NearbyPiece Piece(PreviewMesh piece, IReadOnlyList<PreviewAxis> path, double clearanceMm)
	{
		// A zero-length axis is treated like a missing one, which also keeps Triangles from
		// dividing by a zero squared length. The int.MaxValue bound is the marker Triangles reads
		// as "kept whole".
		if (piece.Axis is not { } axis || (axis.End - axis.Start).Length < 1e-6)
			return new NearbyPiece(piece, 0, int.MaxValue);
		var steps = AxisSteps(axis);
		int? first = null, last = null;
		var nearest = 0;
		var nearestDistance = double.MaxValue;
		for (var step = 0; step <= steps; step++)
		{
			var point = axis.Start + (axis.End - axis.Start) * (step / (double)steps);
			// Both radii come off the centreline distance, so the clearance is measured
			// wall to wall.
			var distance = path.Min(held => SegmentDistance(point, point, held.Start, held.End) - held.RadiusMm) - axis.RadiusMm;
			if (distance < nearestDistance)
			{
				nearest = step;
				nearestDistance = distance;
			}
			// Written as a negation so a NaN distance counts as within the clearance.
			if (!(distance > clearanceMm))
			{
				first ??= step;
				last = step;
			}
		}
		// first and last are set together, so both stay null only when no step came within the
		// clearance. Then both take the nearest step, which covers DistanceMm and this sampling
		// disagreeing. With 10 steps and steps 3 to 5 within, the span kept is 2 to 6, clamped to
		// 0..steps.
		first ??= last ??= nearest;
		return new NearbyPiece(piece, Math.Max(0, first.Value - 1), Math.Min(steps, last.Value + 1));
	}

	/// <summary>
	/// Steps <see cref="Piece"/> walks the centreline by: one every
	/// <see cref="AxisStepMm"/> of its length, at least one.
	/// </summary>
	/// <param name="axis"></param>
	/// <returns></returns>
	private static int AxisSteps(PreviewAxis axis)
	{
		// A 250 mm axis gives ceil(2.5) = 3 steps, so four sample points about 83 mm apart.
		return Math.Max(1, (int)Math.Ceiling((axis.End - axis.Start).Length / AxisStepMm));
	}

	/// <summary>The triangles of the piece inside its kept span, each vertex placed by its
	/// projection onto the axis. A triangle across a bound is cut at it; a piece without
	/// an axis, or kept whole, is all its triangles.</summary>
	/// <param name="piece"></param>
	/// <returns></returns>
	public static IReadOnlyList<MillimetrePoint> Triangles(NearbyPiece piece)
	{
		if (piece.Mesh.Axis is not { } axis || piece.ToStep == int.MaxValue)
			return piece.Mesh.Triangles;
		var along = axis.End - axis.Start;
		var lengthSquared = along.Dot(along);
		var steps = AxisSteps(axis);
		// Maps a vertex's projection onto the axis into step units: Start is 0, End is steps,
		// points beyond either end fall outside. It must use the same AxisSteps as Piece, or
		// FromStep and ToStep would mean different places.
		double step(MillimetrePoint point) => (point - axis.Start).Dot(along) / lengthSquared * steps;
		var kept = new List<MillimetrePoint>();
		var triangles = piece.Mesh.Triangles;
		for (var index = 0; index + 2 < triangles.Count; index += 3)
		{
			var first = step(triangles[index]);
			var second = step(triangles[index + 1]);
			var third = step(triangles[index + 2]);
			if (first >= piece.FromStep && second >= piece.FromStep && third >= piece.FromStep
				&& first <= piece.ToStep && second <= piece.ToStep && third <= piece.ToStep)
			{
				kept.Add(triangles[index]);
				kept.Add(triangles[index + 1]);
				kept.Add(triangles[index + 2]);
			}
			else if (first >= piece.FromStep || second >= piece.FromStep || third >= piece.FromStep)
			{
				if (first <= piece.ToStep || second <= piece.ToStep || third <= piece.ToStep)
				{
					// A triangle across a bound is cut to the part inside it, never
					// dropped whole.
					var polygon = new List<MillimetrePoint>
						{ triangles[index], triangles[index + 1], triangles[index + 2] };
					polygon = Cut(polygon, step, piece.FromStep, keepAbove: true);
					polygon = Cut(polygon, step, piece.ToStep, keepAbove: false);
					// Fans the convex clipped polygon from its first point; fewer than three
					// points adds nothing.
					for (var i = 1; i + 1 < polygon.Count; i++)
					{
						kept.Add(polygon[0]);
						kept.Add(polygon[i]);
						kept.Add(polygon[i + 1]);
					}
				}
			}
		}
		return kept;
	}

	/// <summary>The part of the polygon on the kept side of the plane <c>step(point) = at</c> -
	/// the clip convex polygons need nothing else: every edge the cut crosses contributes one
	/// intersection, and a cut that leaves a segment or less contributes no triangle.</summary>
	/// <param name="polygon"></param>
	/// <param name="step"></param>
	/// <param name="at"></param>
	/// <param name="keepAbove"></param>
	/// <returns></returns>
	private static List<MillimetrePoint> Cut(List<MillimetrePoint> polygon, Func<MillimetrePoint, double> step, double at, bool keepAbove)
	{
		var kept = new List<MillimetrePoint>();
		for (var i = 0; i < polygon.Count; i++)
		{
			var a = polygon[i];
			var b = polygon[(i + 1) % polygon.Count];
			var aInside = keepAbove ? step(a) - at : at - step(a);
			var bInside = keepAbove ? step(b) - at : at - step(b);
			if (aInside >= 0)
				kept.Add(a);
			if ((aInside >= 0) != (bInside >= 0))
				kept.Add(a + (b - a) * (aInside / (aInside - bInside)));
		}
		return kept;
	}

	/// <summary>The stretch from the joined end along the conduit towards its far end.</summary>
	/// <param name="conduit"></param>
	/// <param name="freeEnd"></param>
	/// <returns></returns>
	private static PreviewAxis EndStretch(PreviewConduit conduit, MillimetrePoint freeEnd)
	{
		// The end farther from the joined point sets the direction, so the stretch runs back along
		// the conduit whichever end was joined.
		var along = (conduit.Start - freeEnd).Length > (conduit.End - freeEnd).Length ? conduit.Start : conduit.End;
		var direction = (along - freeEnd).Normalize();
		// An axis no longer than the clearance says everything within a metre of the
		// selection is near it.
		var reaches = Math.Min(ClearanceMm, (along - freeEnd).Length);
		// On a conduit shorter than the clearance, the stretch stops at its far end.
		return new PreviewAxis(freeEnd, freeEnd + direction * reaches, conduit.DiameterMm / 2);
	}

	/// <summary>Points along the arc every <see cref="ArcStepDegrees"/>, both ends
	/// included.</summary>
	/// <param name="arc"></param>
	/// <returns></returns>
	private static IEnumerable<MillimetrePoint> ArcPoints(CenterlineArc arc)
	{
		var toStart = arc.Start - arc.Centre;
		var perpendicular = arc.StartDirection.Normalize() * arc.RadiusMm;
		// A 90 degree sweep gives 6 steps of 15 degrees. A negative sweep turns the other way from
		// StartDirection.
		var steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.SweepDegrees) / ArcStepDegrees));
		var sweep = arc.SweepDegrees * Math.PI / 180;
		for (var i = 0; i <= steps; i++)
		{
			var angle = sweep * i / steps;
			// The points stay on the circle only when toStart is RadiusMm long and StartDirection
			// is perpendicular to it.
			yield return arc.Centre + toStart * Math.Cos(angle) + perpendicular * Math.Sin(angle);
		}
	}

	/// <summary>The closest approach of two finite segments, either of which may be a
	/// single point.</summary>
	/// <param name="p1"></param>
	/// <param name="q1"></param>
	/// <param name="p2"></param>
	/// <param name="q2"></param>
	/// <returns></returns>
	private static double SegmentDistance(MillimetrePoint p1, MillimetrePoint q1, MillimetrePoint p2, MillimetrePoint q2)
	{
		var normal = q1 - p1; var other = q2 - p2; var toP2 = p1 - p2;
		double a = normal.Dot(normal), e = other.Dot(other), f = other.Dot(toP2);
		if (a < 1e-9 && e < 1e-9)
			return toP2.Length;
		double s, t;
		if (a < 1e-9)
		{
			s = 0;
			t = Clamp(f / e);
		}
		else
		{
			var c = normal.Dot(toP2);
			if (e < 1e-9)
			{
				t = 0;
				s = Clamp(-c / a);
			}
			else
			{
				var b = normal.Dot(other);
				var denominator = a * e - b * b;
				// Parallel segments leave no unique closest pair; s = 0 picks one, and t follows
				// from it.
				s = denominator > 1e-9 ? Clamp((b * f - c * e) / denominator) : 0;
				t = (b * s + f) / e;
				// When t leaves the segment it is clamped, and s is worked out again for that end.
				if (t < 0)
				{
					t = 0; s = Clamp(-c / a);
				}
				else if (t > 1)
				{
					t = 1; s = Clamp((b - c) / a);
				}
			}
		}
		return (p1 + normal * s - (p2 + other * t)).Length;
	}

	/// <summary>The distance from the segment to the box, sampled every
	/// <see cref="BoxSampleMm"/> along the segment.</summary>
	/// <param name="start"></param>
	/// <param name="end"></param>
	/// <param name="min"></param>
	/// <param name="max"></param>
	/// <returns></returns>
	private static double SegmentBoxDistance(MillimetrePoint start, MillimetrePoint end, MillimetrePoint min, MillimetrePoint max)
	{
		var steps = Math.Max(1, (int)Math.Ceiling((end - start).Length / BoxSampleMm));
		// Sampling can only overestimate the true distance, by at most half a sample step.
		var nearest = double.MaxValue;
		for (var step = 0; step <= steps; step++)
		{
			var point = start + (end - start) * (step / (double)steps);
			nearest = Math.Min(nearest, PointBoxDistance(point, min, max));
		}
		return nearest;
	}

	/// <summary>Euclidean distance from the point to the axis-aligned box: zero inside it.</summary>
	/// <param name="point"></param>
	/// <param name="min"></param>
	/// <param name="max"></param>
	/// <returns></returns>
	private static double PointBoxDistance(MillimetrePoint point, MillimetrePoint min, MillimetrePoint max)
	{
		var dx = Math.Max(0, Math.Max(min.X - point.X, point.X - max.X));
		var dy = Math.Max(0, Math.Max(min.Y - point.Y, point.Y - max.Y));
		var dz = Math.Max(0, Math.Max(min.Z - point.Z, point.Z - max.Z));
		return Math.Sqrt(dx * dx + dy * dy + dz * dz);
	}

	/// <param name="value"></param>
	/// <returns></returns>
	private static double Clamp(double value)
	{
		return Math.Max(0, Math.Min(1, value));
	}
}

/// <summary>One piece inside the clearance, with the span of its own centreline the
/// bound keeps, in steps along that centreline.</summary>
/// <param name="Mesh"></param>
/// <param name="FromStep"></param>
/// <param name="ToStep"></param>
public readonly record struct NearbyPiece(PreviewMesh Mesh, int FromStep, int ToStep);
