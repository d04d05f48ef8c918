namespace Galvoto.Compute.Conduit;

/// <summary>A direction or displacement in model space, in millimetres.</summary>
public readonly record struct MillimetreVector(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public double Dot(MillimetreVector other) => X * other.X + Y * other.Y + Z * other.Z;

    /// <summary>
    /// The result has zero length for parallel vectors, and (1,0,0) crossed with (0,1,0) gives
    /// (0,0,1).
    /// </summary>
    public MillimetreVector Cross(MillimetreVector other) =>
        new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

    /// <summary>The unit vector along this one; a vector too short to have a direction is
    /// returned unchanged.</summary>
    public MillimetreVector Normalize()
    {
        var length = Length;
        // A zero vector stays zero here instead of dividing into NaN components.
        return length < 1e-9 ? this : new MillimetreVector(X / length, Y / length, Z / length);
    }

    public static MillimetreVector operator -(MillimetreVector vector) =>
        new(-vector.X, -vector.Y, -vector.Z);

    public static MillimetreVector operator -(MillimetreVector left, MillimetreVector right) =>
        new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    public static MillimetreVector operator *(MillimetreVector vector, double scale) =>
        new(vector.X * scale, vector.Y * scale, vector.Z * scale);

    /// <summary>The angle between this vector and another, in degrees; zero if either has no
    /// length.</summary>
    public double AngleDegreesTo(MillimetreVector other)
    {
        var lengths = Length * other.Length;
        if (lengths < 1e-9) return 0.0;

        var cosine = (X * other.X + Y * other.Y + Z * other.Z) / lengths;
        // Rounding can push the quotient just past ±1, where Math.Acos returns NaN. Clamping keeps
        // the angle at 0° or 180° instead.
        if (cosine > 1.0) cosine = 1.0;
        if (cosine < -1.0) cosine = -1.0;
        return Math.Acos(cosine) * 180.0 / Math.PI;
    }
}
