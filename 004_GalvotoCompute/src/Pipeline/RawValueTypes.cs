namespace Galvoto.Compute.Pipeline;

/// <summary>
/// A point in raw measurement space: world coordinates multiplied by the view render scale.
/// </summary>
public record RawPoint(double X, double Y, double Z);

/// <summary>
/// An axis-aligned box in raw measurement space. See <see cref="RawPoint"/>.
/// </summary>
public record RawBoundingBox(RawPoint Min, RawPoint Max);
