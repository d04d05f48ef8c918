using System;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>Geometric body of the measured member.</summary>
public readonly record struct DimensionMemberBody(Point2D FromMm, Point2D ToMm)
{
    /// <summary>Shifts a reference point along the member's axis so it lies within the member's ends; null when it already does or the member has no length.</summary>
    public Point2D? WitnessFrom(Point2D referencePointMm)
    {
        var span = ToMm - FromMm;
        var length = span.Length;
        if (length <= 1e-9) return null;
        var axis = span / length;
        var signed = (referencePointMm - FromMm).DotProduct(axis);
        // Projection is clamped to [0, length]. With member (0,0)-(10,0) and point (13,2): signed
        // is 13, clamped is 10, result (10,2).
        var clamped = Math.Max(0d, Math.Min(length, signed));
        // The shift is along the axis only, so the perpendicular offset is kept.
        return Math.Abs(clamped - signed) <= 1e-6
            ? null
            : referencePointMm + axis * (clamped - signed);
    }
}
