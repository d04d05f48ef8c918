namespace Galvoto.Compute.Align;

public static class AlignConnectorAxisMath
{
    /// <summary>
    /// Cosine 0.99999 allows about 0.26 degrees of misalignment.
    /// </summary>
    private const double MinCosine = 0.99999;
    private const double MinLength = 1e-06;

    /// <summary>True when the second connector lies along the first one's axis, facing it.</summary>
    public static bool IsCoaxial(Vector3 firstOrigin, Vector3 firstNormal, Vector3 secondOrigin, Vector3 secondNormal)
    {
        var offset = new Vector3(secondOrigin.X - firstOrigin.X, secondOrigin.Y - firstOrigin.Y, secondOrigin.Z - firstOrigin.Z);
        var offsetLength = Length(offset);
        var firstLength = Length(firstNormal);
        var secondLength = Length(secondNormal);
        // Coincident origins and zero-length or non-finite normals give false instead of dividing
        // by near zero.
        if (!IsUsableLength(offsetLength) || !IsUsableLength(firstLength) || !IsUsableLength(secondLength)) return false;

        var firstCosine = Dot(offset, firstNormal) / (offsetLength * firstLength);
        var secondCosine = Dot(offset, secondNormal) / (offsetLength * secondLength);
        // The first normal must point along the offset toward the second origin and the second
        // against it, toward the first, so the two normals are opposite.
        return firstCosine >= MinCosine && secondCosine <= -MinCosine;
    }

    private static bool IsUsableLength(double length) =>
        !double.IsNaN(length) && !double.IsInfinity(length) && length >= MinLength;

    private static double Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static double Length(Vector3 vector) => System.Math.Sqrt(Dot(vector, vector));

    public readonly record struct Vector3(double X, double Y, double Z);
}
