/*
 * Keeps a stripe's legal cross bounds at both edges and derives their overall span.
 */
namespace Galvoto.Compute.Placement.Secondary;

/// <summary>Exact legal-cross intersection for a narrow stripe.</summary>
public readonly record struct SecondaryLegalCrossInterval(double CrossLoNear, double CrossHiNear, double CrossLoFar, double CrossHiFar)
{
    public double MinCross => System.Math.Min(CrossLoNear, CrossLoFar);
    public double MaxCross => System.Math.Max(CrossHiNear, CrossHiFar);
    /// <summary>
    /// Either edge inverting by more than 0.01 makes it empty; hi 4.995 against lo 5.0 does not.
    /// </summary>
    public bool IsEmpty => CrossHiNear < CrossLoNear - 0.01 || CrossHiFar < CrossLoFar - 0.01;
}
