using System;
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// The width a chained dimension measures along the candidate's reading direction, the
/// search profile that sizes its text and lines, and an optional crop area the text must stay inside.
/// </summary>
public readonly record struct DimensionChainWidth(double WidthMm, DimensionSearchProfile Profile, Rect2D? CropMm = null);

/// <summary>
/// A chained dimension's tail: the far point of the measured width, the slot its text sits in,
/// the text centre and the text length.
/// </summary>
public readonly record struct DimensionChainTail(
    Point2D FarPointMm,
    DimensionChainTextSlot Slot,
    Point2D TextCenterMm,
    double TextLengthMm);

/// <summary>
/// Places the text of a chained width dimension in one of three slots -- centred over the width,
/// on the opposite side, or past the far face -- and checks each slot against obstacles.
/// </summary>
public static class DimensionChain
{
    private const double Epsilon = 1e-9;

    /// <summary>
    /// The order matters: FirstClear returns the earliest clear tail, and ClearTails keeps this
    /// order. It matches SlotCost rising from 0 to 1.5 to 3.
    /// </summary>
    private static readonly DimensionChainTextSlot[] Slots =
        [DimensionChainTextSlot.Centred, DimensionChainTextSlot.OppositeSide, DimensionChainTextSlot.PastFarFace];

    /// <summary>
    /// The first clear tail in slot order that the caller's <paramref name="isBlocked"/> test
    /// does not reject; null if there is none.
    /// </summary>
    public static DimensionChainTail? FirstClear(
        RankedDimensionCandidate candidate,
        DimensionChainWidth chain,
        double firstTextLengthMm,
        double firstTextHeightMm,
        IReadOnlyList<DimensionAvoidanceObstacle> obstacles,
        Func<DimensionChainTail, bool>? isBlocked = null)
    {
        foreach (DimensionChainTail tail in ClearTails(candidate, chain, firstTextLengthMm, firstTextHeightMm, obstacles))
        {
            if (isBlocked is null || !isBlocked(tail))
            {
                return tail;
            }
        }

        return null;
    }

    /// <summary>
    /// Each clear tail in slot order. The centred and opposite-side slots are only tried when the
    /// text fits between the faces; the past-far-face slot is always tried.
    /// </summary>
    public static IReadOnlyList<DimensionChainTail> ClearTails(
        RankedDimensionCandidate candidate,
        DimensionChainWidth chain,
        double firstTextLengthMm,
        double firstTextHeightMm,
        IReadOnlyList<DimensionAvoidanceObstacle> obstacles)
    {
        var clear = new List<DimensionChainTail>(Slots.Length);
        foreach (DimensionChainTextSlot slot in Slots)
        {
            // Centred and opposite-side text would cross a face when it is wider than the measured
            // width, so those slots are skipped. PastFarFace is always tried.
            if (slot != DimensionChainTextSlot.PastFarFace && !FitsBetweenFaces(chain))
            {
                continue;
            }

            var tail = Tail(candidate, chain, slot);
            if (Clear(candidate, tail, chain, firstTextLengthMm, firstTextHeightMm, obstacles))
            {
                clear.Add(tail);
            }
        }

        return clear;
    }

    /// <summary>
    /// True where the text length plus a line width at either end fits within the measured width.
    /// </summary>
    public static bool FitsBetweenFaces(DimensionChainWidth chain) =>
        chain.Profile.TextLengthMm + 2.0 * chain.Profile.LineHalfWidthMm <= chain.WidthMm + Epsilon;

    /// <summary>The slot's cost: centred is cheapest, the opposite side costs more, past the far face the most.</summary>
    public static double SlotCost(DimensionChainTextSlot slot) => slot switch
    {
        DimensionChainTextSlot.Centred => 0.0,
        DimensionChainTextSlot.OppositeSide => 1.5,
        _ => 3.0,
    };

    /// <summary>
    /// The tail a slot asks for: the far point lies the width along the reading direction from the
    /// reference point; centred text rises above the middle, opposite-side text sits the same
    /// distance below it, and past-far-face text lies one past-grid row beyond the far point.
    /// </summary>
    public static DimensionChainTail Tail(RankedDimensionCandidate candidate, DimensionChainWidth chain, DimensionChainTextSlot slot)
    {
        // The same direction sets the text boxes in Clear. So a tail built here is checked in the
        // frame it was placed in.
        Vector2D along = Along(candidate);
        Point2D farPoint = candidate.ReferencePointMm + along * chain.WidthMm;
        // Example: with along (1,0), the reference point at (0,0) and a width of 3000, the far
        // point is (3000,0) and the middle is (1500,0).
        Point2D middle = candidate.ReferencePointMm + along * (chain.WidthMm / 2.0);
        Vector2D up = DimensionSearchProfile.ReadingUp(along);
        Vector2D rise = up * chain.Profile.TextRiseMm;
        // Centred and opposite-side text are mirrored about the middle by the same rise. Only
        // past-far-face text moves along the width.
        Point2D text = slot switch
        {
            DimensionChainTextSlot.Centred => middle + rise,
            DimensionChainTextSlot.PastFarFace => farPoint + along * DimensionPastGrid.RowMm(chain.Profile),
            DimensionChainTextSlot.OppositeSide => middle - rise,
            _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, null),
        };

        return new DimensionChainTail(farPoint, slot, text, chain.Profile.TextLengthMm);
    }

    /// <summary>
    /// Whether the tail's text stays inside the crop area, clear of the first text and of every
    /// non-source obstacle, and whether its line clears the obstacles that block lines. Past the
    /// far face the line runs to the text's near end; otherwise to the far point plus the line's
    /// end extension.
    /// </summary>
    public static bool Clear(
        RankedDimensionCandidate candidate,
        DimensionChainTail tail,
        DimensionChainWidth chain,
        double firstTextLengthMm,
        double firstTextHeightMm,
        IReadOnlyList<DimensionAvoidanceObstacle> obstacles)
    {
        DimensionSearchProfile profile = chain.Profile;
        Vector2D along = Along(candidate);
        Vector2D across = along.Rotate90CCW();
        // The candidate's text is sized by the profile's height. The first text keeps the caller's
        // own length and height.
        var tailOBB = new OBB(tail.TextCenterMm, along, across, tail.TextLengthMm / 2.0, profile.TextHeightMm / 2.0);
        var taken = new OBB(candidate.TextCenterMm, along, across, firstTextLengthMm / 2.0, firstTextHeightMm / 2.0);

        // The crop test runs before any overlap test. Any part of the text outside the crop
        // rejects the tail.
        if (chain.CropMm is Rect2D crop && !Inside(tailOBB, crop))
        {
            return false;
        }

        if (Overlap(tailOBB, taken, profile.ClearanceMm))
        {
            return false;
        }

        // Past the far face, the line stops at the text's near end so it never runs under the
        // text. Otherwise it overshoots the far point by the end extension.
        Point2D leaderFarEnd = tail.Slot == DimensionChainTextSlot.PastFarFace
            ? tail.TextCenterMm - along * (tail.TextLengthMm / 2.0)
            : tail.FarPointMm + along * profile.LineEndExtensionMm;
        var leader = OBB.FromLineAndWidth(candidate.ReferencePointMm, leaderFarEnd, 2.0 * profile.LineHalfWidthMm);

        foreach (DimensionAvoidanceObstacle obstacle in obstacles)
        {
            // Source obstacles never reject a tail here, for either the text or the line.
            if (obstacle.Kind == DimensionObstacleKind.Source)
            {
                continue;
            }

            OBB box = Box(obstacle.Bounds);
            // Only model obstacles use their own clearance, falling back to the general one when
            // it is absent. The line test always uses the general clearance.
            double textReach = obstacle.Kind == DimensionObstacleKind.Model
                ? profile.ModelClearanceMm ?? profile.ClearanceMm
                : profile.ClearanceMm;
            if (Overlap(tailOBB, box, textReach))
            {
                return false;
            }

            // Obstacle kinds that do not block lines are tested against the text only.
            if (DimensionFreeSpace.BlocksLines(obstacle.Kind) && Overlap(leader, box, profile.ClearanceMm))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// How far the chain can reach from the reference point: the width, one past-grid row, half the
    /// text length, the text rise, the text height and the clearance.
    /// </summary>
    public static double ReachMm(DimensionChainWidth chain) =>
        chain.WidthMm
        + DimensionPastGrid.RowMm(chain.Profile)
        + chain.Profile.TextLengthMm / 2.0
        + chain.Profile.TextRiseMm
        + chain.Profile.TextHeightMm
        + chain.Profile.ClearanceMm;

    /// <summary>The reading direction: from the grid point towards the reference point, or the x axis where they coincide.</summary>
    private static Vector2D Along(RankedDimensionCandidate candidate)
    {
        Vector2D away = candidate.ReferencePointMm - candidate.GridPointMm;
        // Near-coincident points would make Normalize divide by about zero. The x axis gives a
        // defined direction instead.
        return away.Length > Epsilon ? away.Normalize() : new Vector2D(1.0, 0.0);
    }

    private static bool Inside(OBB box, Rect2D crop)
    {
        // Half-width of the box's axis-aligned bound. Example: axes (0.6,0.8) and (-0.8,0.6) with
        // extents 100 and 10 give 0.6·100 + 0.8·10 = 68.
        double extentX = Math.Abs(box.AxisX.X) * box.ExtentX + Math.Abs(box.AxisY.X) * box.ExtentY;
        double extentY = Math.Abs(box.AxisX.Y) * box.ExtentX + Math.Abs(box.AxisY.Y) * box.ExtentY;
        // The Epsilon tolerance lets text that just touches a crop edge count as inside.
        return box.Center.X - extentX >= crop.MinX - Epsilon
            && box.Center.X + extentX <= crop.MaxX + Epsilon
            && box.Center.Y - extentY >= crop.MinY - Epsilon
            && box.Center.Y + extentY <= crop.MaxY + Epsilon;
    }

    private static OBB Box(Rect2D bounds) => new(
        new Point2D((bounds.MinX + bounds.MaxX) / 2.0, (bounds.MinY + bounds.MaxY) / 2.0),
        new Vector2D(1.0, 0.0), new Vector2D(0.0, 1.0),
        (bounds.MaxX - bounds.MinX) / 2.0, (bounds.MaxY - bounds.MinY) / 2.0);

    /// <summary>Separating-axis clearance test: the pair is clear where any axis keeps its projections at least <paramref name="pad"/> apart.</summary>
    private static bool Overlap(OBB a, OBB b, double pad)
    {
        var between = b.Center - a.Center;
        // For two rectangles in a plane, their four edge normals are enough separating axes.
        foreach (Vector2D axis in new[] { a.AxisX, a.AxisY, b.AxisX, b.AxisY })
        {
            double spread = pad
                + Math.Abs(a.AxisX.DotProduct(axis)) * a.ExtentX + Math.Abs(a.AxisY.DotProduct(axis)) * a.ExtentY
                + Math.Abs(b.AxisX.DotProduct(axis)) * b.ExtentX + Math.Abs(b.AxisY.DotProduct(axis)) * b.ExtentY;
            // A gap exactly equal to the padded spread counts as clear, because the test is >=.
            if (Math.Abs(between.DotProduct(axis)) >= spread)
            {
                return false;
            }
        }

        return true;
    }
}
