/*
 * Immutable point in three dimensions, compared by value.
 */
namespace Galvoto.Compute.Elements;

public record Point3D(double X, double Y, double Z);
