namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Static lookup: Revit line weight number (1..16) → printed line width in millimetres
/// of paper. Line weight numbers outside 1..16 fall back to the default thin value.
/// </summary>
public static class RevitLineWeightTable
{
    public const double DefaultPaperMm = 0.18;

    /// <summary>
    /// Zero, negative or above-16 weights return the default rather than indexing out of range.
    /// </summary>
    public static double GetPaperMm(int weightIndex) => weightIndex switch
    {
        >= 1 and <= 16 => _weights[weightIndex],
        _ => DefaultPaperMm
    };

    /// <summary>
    /// Slot 0 is padding so weight n reads _weights[n]; the switch never reaches it.
    /// </summary>
    private static readonly double[] _weights = new double[]
    {
        0.0,    // unused index 0
        0.05, 0.10, 0.15, 0.18, 0.25, 0.35, 0.50, 0.70, 1.00,
        1.40, 2.00, 2.50, 3.50, 5.00, 7.00, 10.00
    };
}
