/*
 * Labels each plan line near an element as either an outer duct boundary or an interior leader
 * input, using a rectangle centered on the element and aligned to its primary axis. Classify keeps
 * the input order and tests each line separately.
 */
using System;
using System.Collections.Generic;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public readonly record struct ElementCollisionLine(
    Galvoto.Compute.Elements.PlanLine2D Geometry,
    ElementCollisionLineKind Kind);

internal static class ElementCollisionLineClassifier
{
    /// <summary>
    /// Shared slack for both the span check and the edge-proximity check, in the same units as the
    /// extents.
    /// </summary>
    private const double BoundaryToleranceMm = 1.0;

    internal static IReadOnlyList<ElementCollisionLine> Classify(
        ElementGroup elementGroup,
        Point2D center,
        Vector2D primaryAxis,
        double primaryExtent,
        double secondaryExtent,
        IReadOnlyList<Galvoto.Compute.Elements.PlanLine2D> lines)
    {
        var classified = new List<ElementCollisionLine>(lines.Count);
        foreach (var line in lines)
        {
            var kind = IsOuterDuctBoundary(
                    elementGroup,
                    center,
                    primaryAxis,
                    primaryExtent,
                    secondaryExtent,
                    line)
                ? ElementCollisionLineKind.OuterDuctBoundary
                : ElementCollisionLineKind.InteriorLeaderInput;
            classified.Add(new ElementCollisionLine(line, kind));
        }

        return classified;
    }

    private static bool IsOuterDuctBoundary(
        ElementGroup elementGroup,
        Point2D center,
        Vector2D primaryAxis,
        double primaryExtent,
        double secondaryExtent,
        Galvoto.Compute.Elements.PlanLine2D line)
    {
        // Only the duct and fabrication-duct groups can have boundary lines, so every line of any
        // other group is interior input.
        if (elementGroup is not (ElementGroup.Duct or ElementGroup.FabricationDuct))
            return false;

        var x = primaryAxis.Normalize();
        // A degenerate axis gives no usable frame, so the line is treated as interior.
        if (x.Length <= 1e-9)
            return false;
        var y = x.Rotate90CCW();

        // Endpoints are expressed relative to the center, along x (the primary axis) and y (its
        // counterclockwise normal), so each extent acts as a half-width.
        var startRelative = line.Start - center;
        var endRelative = line.End - center;
        var startX = startRelative.DotProduct(x);
        var endX = endRelative.DotProduct(x);
        var startY = startRelative.DotProduct(y);
        var endY = endRelative.DotProduct(y);

        var insideX = IsWithinExtent(startX, primaryExtent) && IsWithinExtent(endX, primaryExtent);
        var insideY = IsWithinExtent(startY, secondaryExtent) && IsWithinExtent(endY, secondaryExtent);
        var topBoundary = IsNear(startY, secondaryExtent) && IsNear(endY, secondaryExtent);
        var bottomBoundary = IsNear(startY, -secondaryExtent) && IsNear(endY, -secondaryExtent);
        var leftBoundary = IsNear(startX, -primaryExtent) && IsNear(endX, -primaryExtent);
        var rightBoundary = IsNear(startX, primaryExtent) && IsNear(endX, primaryExtent);

        // A line is a boundary only when both endpoints sit on one rectangle edge and stay within
        // that edge's span. With extents 500 and 100, (-400,100.5)-(400,99.8) is the top edge,
        // while (-400,50)-(400,50) is interior.
        return (insideX && (topBoundary || bottomBoundary)) ||
               (insideY && (leftBoundary || rightBoundary));
    }

    private static bool IsWithinExtent(double value, double halfExtent)
        => value >= -halfExtent - BoundaryToleranceMm &&
           value <= halfExtent + BoundaryToleranceMm;

    private static bool IsNear(double value, double expected)
        => System.Math.Abs(value - expected) <= BoundaryToleranceMm;
}
