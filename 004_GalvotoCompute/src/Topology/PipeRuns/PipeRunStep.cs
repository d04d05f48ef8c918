using System;

using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// How two pipes meet, and which of those meetings break a run.
///
/// Each flag reads one way a pipe's axis can change between two pipes: its size,
/// its bearing, its height or its fall. The unreadable flags mark pipes whose
/// diameter or axis could not be read. The stages that act on a change read it
/// here rather than working out for themselves what a change means.
/// </summary>
public readonly record struct PipeRunStep
{
    public bool Size { get; init; }

    public bool Direction { get; init; }

    public bool Elevation { get; init; }

    public bool Slope { get; init; }

    public bool SizeUnreadable { get; init; }

    public bool DirectionUnreadable { get; init; }

    /// <summary>
    /// The pipes sit on one line: <em>Size</em>, <em>Direction</em>,
    /// <em>Elevation</em>, <em>Slope</em>, <em>SizeUnreadable</em> and
    /// <em>DirectionUnreadable</em> are all false.
    /// </summary>
    public bool Continues =>
        !Size
        && !Direction
        && !Elevation
        && !Slope
        && !SizeUnreadable
        && !DirectionUnreadable;

    /// <summary>
    /// Why the run is cut at this step: the first reason that applies, in the
    /// order checked below. <see cref="PipeRunStretchCut.RunStart"/> where nothing
    /// cuts it.
    /// </summary>
    public PipeRunStretchCut Cut
    {
        get
        {
            // Only one reason is returned even where several flags are set: unreadable size first,
            // then size, direction, elevation and slope. Reordering these changes the reason later
            // stages see.
            if (SizeUnreadable)
            {
                return PipeRunStretchCut.SizeUnreadable;
            }

            if (Size)
            {
                return PipeRunStretchCut.Size;
            }

            if (DirectionUnreadable)
            {
                return PipeRunStretchCut.DirectionUnreadable;
            }

            if (Direction)
            {
                return PipeRunStretchCut.Direction;
            }

            if (Elevation)
            {
                return PipeRunStretchCut.Elevation;
            }

            if (Slope)
            {
                return PipeRunStretchCut.Slope;
            }

            // Reached exactly when Continues is true, since both read the same six flags.
            return PipeRunStretchCut.RunStart;
        }
    }

    /// <summary>
    /// How two pipes meet, read from the two of them alone. A pipe whose diameter
    /// or axis cannot be read is marked unreadable for that check.
    /// </summary>
    public static PipeRunStep Between(PipeRunInputNode from, PipeRunInputNode to)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);

        var fromDiameter = PipeRunJoints.DiameterOf(from);
        var toDiameter = PipeRunJoints.DiameterOf(to);
        var sizeUnreadable = fromDiameter is null || toDiameter is null;
        var size = !sizeUnreadable
                   && Math.Abs(toDiameter!.Value - fromDiameter!.Value) > PipeRunSizeChangeDetector.SameSizeToleranceMm;

        var fromAxis = AxisOf(from);
        var toAxis = AxisOf(to);
        var directionUnreadable = fromAxis is null || toAxis is null;
        var direction = false;
        if (!directionUnreadable)
        {
            // Axes within one degree count as one direction. cos 1° is about 0.99985, so a
            // right-angle turn, with alignment 0, is a change.
            var minCosine = Math.Cos(Math.PI / 180);
            var alignment = fromAxis!.Value.x * toAxis!.Value.x
                          + fromAxis.Value.y * toAxis.Value.y
                          + fromAxis.Value.z * toAxis.Value.z;
            // The absolute value means a pipe drawn the opposite way along the same line is not a
            // change.
            direction = Math.Abs(alignment) < minCosine;
        }

        var elevation = false;
        // Elevation is compared only between level pipes, at the start of each one's line; sloped
        // pipes fall under Slope. A missing line leaves this false rather than unreadable.
        if (!from.IsSloped && !to.IsSloped)
        {
            var fromExtent = PipeRunJoints.Extent(from);
            var toExtent = PipeRunJoints.Extent(to);
            if (fromExtent is not null && toExtent is not null)
            {
                var fromElevation = PipeRunElevationChangeDetector.ElevationAt(from, fromExtent.Value.From);
                var toElevation = PipeRunElevationChangeDetector.ElevationAt(to, toExtent.Value.From);
                elevation = PipeRunElevationChangeDetector.ElevationChanged(fromElevation, toElevation);
            }
        }

        return new PipeRunStep
        {
            Size = size,
            Direction = direction,
            Elevation = elevation,
            Slope = from.IsSloped != to.IsSloped || (from.IsSloped && FallsDiffer(from, to)),
            SizeUnreadable = sizeUnreadable,
            DirectionUnreadable = directionUnreadable,
        };
    }

    /// <summary>
    /// Whether two sloped pipes fall at rates that differ by more than a tenth of
    /// the steeper one.
    /// </summary>
    private static bool FallsDiffer(PipeRunInputNode from, PipeRunInputNode to)
    {
        // A fall that cannot be worked out never cuts the run.
        if (FallOf(from) is not { } fromFall || FallOf(to) is not { } toFall)
        {
            return false;
        }

        var strongest = Math.Max(fromFall, toFall);
        // strongest > 0 keeps two flat pipes from dividing by zero. Falls 0.02 and 0.017 differ by
        // 0.15 of 0.02, which counts as a change; 0.02 and 0.019 differ by 0.05, which does not.
        return strongest > 0 && Math.Abs(fromFall - toFall) / strongest > 0.1;
    }

    /// <summary>
    /// How steeply a pipe falls along its own line: the fall between the ends of
    /// its line and its length there. <c>null</c> where either end is unknown or
    /// the line has no length, since a fall cannot be worked out then.
    /// </summary>
    private static double? FallOf(PipeRunInputNode pipe)
    {
        if (PipeRunJoints.Extent(pipe) is not var (start, end))
        {
            return null;
        }

        // The length is horizontal only, so a rise of 20 over 1000 mm of plan gives 0.02, and a
        // vertical pipe gives null.
        var length = Math.Sqrt(
            (end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));

        return length > 0 ? Math.Abs(end.Z - start.Z) / length : null;
    }

    private static (double x, double y, double z)? AxisOf(PipeRunInputNode pipe)
    {
        if (PipeRunJoints.Extent(pipe) is not var (start, end))
        {
            return null;
        }

        // This uses the full 3D length, unlike FallOf. A pipe of zero length has no axis and marks
        // direction unreadable.
        var length = Math.Sqrt(PipeRunJoints.DistanceSquared(start, end));
        return length <= 0 ? null : ((end.X - start.X) / length, (end.Y - start.Y) / length, (end.Z - start.Z) / length);
    }
}
