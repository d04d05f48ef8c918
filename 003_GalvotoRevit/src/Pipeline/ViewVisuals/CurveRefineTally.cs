/*
 * Plain settable counters for per-outcome totals plus a running count of added segments.
 */
namespace Galvoto.Revit.Pipeline.ViewVisuals;

internal sealed class CurveRefineTally
{
    public int Refined { get; set; }

    public int AlreadyFine { get; set; }

    public int Mismatched { get; set; }

    public int UncurvedPolylines { get; set; }

    public long SegmentsAdded { get; set; }
}
