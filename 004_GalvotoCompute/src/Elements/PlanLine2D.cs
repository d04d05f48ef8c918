/*
 * A plan line segment between two points, with a thickness in millimetres.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Elements;

public readonly record struct PlanLine2D(Point2D Start, Point2D End, double ThicknessMm);
