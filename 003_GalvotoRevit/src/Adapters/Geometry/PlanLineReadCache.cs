using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// A per-driver-instance cache of what is read off plan views while exporting
/// built-up sections, keyed by Revit ids.
/// </summary>
public sealed class PlanLineReadCache
{
    /// <summary>
    /// Paper line weight in millimetres, keyed by graphics style id; each driver instance owns its
    /// own entries.
    /// </summary>
    private readonly SuccessfulReadCache<long, double> _lineWeightPaperMm = new();

    internal bool TryGetLineWeightPaperMm(long graphicsStyleId, out double paperMm) =>
        _lineWeightPaperMm.TryGetValue(graphicsStyleId, out paperMm);

    internal void StoreLineWeightPaperMm(long graphicsStyleId, double paperMm) =>
        _lineWeightPaperMm.Store(graphicsStyleId, paperMm);
}
