namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// A 2D direction/displacement in model-space feet.
/// </summary>
public readonly record struct Vector2D(double X, double Y)
{
    /// <summary>
    /// The length of the vector: sqrt(X² + Y²).
    /// </summary>
    public double Length => System.Math.Sqrt(X * X + Y * Y);

    /// <summary>
    /// Returns a unit vector in the same direction, or (0, 0) if length is zero.
    /// </summary>
    public Vector2D Normalize()
    {
        // Zero length returns (0, 0) instead of dividing into NaN, so the result is unit length
        // only for nonzero input; callers needing a unit axis must check Length first, as the
        // resolver does.
        double len = Length;
        // Any positive length normalizes, however small: (3, 4) has length 5 and becomes (0.6,
        // 0.8).
        return len > 0
            ? new Vector2D(X / len, Y / len)
            : new Vector2D(0, 0);
    }

    /// <summary>
    /// Rotates this vector 90° counter-clockwise: (X, Y) → (-Y, X).
    /// For a +X wall directed from start to end, the left-wall tangent is (0, 1).
    /// </summary>
    public Vector2D Rotate90CCW() => new(-Y, X);

    /// <summary>
    /// Rotates this vector 90° clockwise: (X, Y) → (Y, -X).
    /// Used for the right-wall tangent.
    /// </summary>
    public Vector2D Rotate90CW() => new(Y, -X);

    /// <summary>
    /// Dot product: X₁·X₂ + Y₁·Y₂.
    /// </summary>
    public double DotProduct(Vector2D other) => X * other.X + Y * other.Y;

    /// <summary>Scales this vector by a scalar.</summary>
    public static Vector2D operator *(Vector2D v, double scalar) => new(v.X * scalar, v.Y * scalar);

    /// <summary>Divides this vector by a scalar.</summary>
    public static Vector2D operator /(Vector2D v, double scalar) => new(v.X / scalar, v.Y / scalar);

    /// <summary>Negates this vector.</summary>
    public static Vector2D operator -(Vector2D v) => new(-v.X, -v.Y);

    /// <summary>Adds two vectors.</summary>
    public static Vector2D operator +(Vector2D a, Vector2D b) => new(a.X + b.X, a.Y + b.Y);

    /// <summary>Subtracts one vector from another.</summary>
    public static Vector2D operator -(Vector2D a, Vector2D b) => new(a.X - b.X, a.Y - b.Y);
}
