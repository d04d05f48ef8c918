/*
 * Immutable value-type vector in three dimensions.
 */
namespace Galvoto.Compute.Elements;

public readonly record struct Vector3D(double X, double Y, double Z);
