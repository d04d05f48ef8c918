/*
 * Finds a host's outer rectangle along two given axes. It projects each host outline point onto
 * both axes and takes the min and max on each. The view-aligned form gets its axes from the Above
 * world-zone resolution of the screen axes. HalfExtentAlong measures how far the rectangle reaches
 * along any other axis.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

//! Axis-aligned or element-rectangle footprint of a host. AxisA/AxisB are orthonormal.
internal readonly record struct HostRect(Point2D Center, Vector2D AxisA, Vector2D AxisB, double HalfA, double HalfB)
{
    internal static HostRect ResolveViewAligned(ElementPlacementGeometry host, OverflowVisualFrame visualFrame)
    {
        WorldZoneAxisResolution worldAxes = PlacementSemanticFrameResolver.ResolveWorldZoneAxes(
            CardinalDirection.Above, visualFrame.ScreenRightAxis, visualFrame.ScreenUpAxis);
        return Resolve(host, worldAxes.AlongFaceModelAxis, worldAxes.OutwardModelAxis);
    }

    internal static HostRect Resolve(ElementPlacementGeometry host, Vector2D axisA, Vector2D axisB)
    {
        // With no outline points, these bounds keep their infinite start values.
        double minA = double.PositiveInfinity, maxA = double.NegativeInfinity;
        double minB = double.PositiveInfinity, maxB = double.NegativeInfinity;
        foreach (Point2D outline in OutsideZoneHostFacingSpanResolver.HostOutlinePoints(host))
        {
            double pa = outline.X * axisA.X + outline.Y * axisA.Y;
            double pb = outline.X * axisB.X + outline.Y * axisB.Y;
            minA = System.Math.Min(minA, pa);
            maxA = System.Math.Max(maxA, pa);
            minB = System.Math.Min(minB, pb);
            maxB = System.Math.Max(maxB, pb);
        }

        // Example: the points (0,0) and (4,2) with unit X and Y axes give cA = 2 and cB = 1, so
        // the halves are 2 and 1. The centre is rebuilt from the projections, which is valid
        // because the axes are orthonormal.
        double cA = (minA + maxA) / 2;
        double cB = (minB + maxB) / 2;
        var center = new Point2D(axisA.X * cA + axisB.X * cB, axisA.Y * cA + axisB.Y * cB);
        return new HostRect(center, axisA, axisB, (maxA - minA) / 2, (maxB - minB) / 2);
    }

    //! Half extent of this rectangle when sampled along an arbitrary unit axis (rotated-AABB projection).
    internal double HalfExtentAlong(Vector2D axis)
        => System.Math.Abs(axis.DotProduct(AxisA)) * HalfA + System.Math.Abs(axis.DotProduct(AxisB)) * HalfB;
}
