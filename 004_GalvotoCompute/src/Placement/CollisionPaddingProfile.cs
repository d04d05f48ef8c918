/*
 * Bundles a padding mode with three millimetre paddings for collision checks.
 */
namespace Galvoto.Compute.Placement;

public readonly record struct CollisionPaddingProfile(
    CollisionPaddingMode Mode,
    double ModelGeometryPaddingMm,
    double SameHostTagPaddingMm,
    double ForeignTagPaddingMm)
{
    /// <summary>
    /// Largest of the three paddings, e.g. 1, 3 and 2 give 3.
    /// </summary>
    public double MaximumPaddingMm =>
        System.Math.Max(ModelGeometryPaddingMm,
            System.Math.Max(SameHostTagPaddingMm, ForeignTagPaddingMm));
}
