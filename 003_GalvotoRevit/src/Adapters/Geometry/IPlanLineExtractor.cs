using Autodesk.Revit.DB;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Extracts a Revit element's plan lines for a view.
/// </summary>
public interface IPlanLineExtractor
{
    /// <summary>
    /// The element's plan lines for the given view and view scale.
    /// </summary>
    IReadOnlyList<RawLineSegment> Extract(Document doc, Element element, View activeView, double viewScale, PlanLineReadCache readCache);

    /// <summary>
    /// The element's symbolic plan graphics for the given view and view scale.
    /// </summary>
    RawSymbolicGraphics ExtractSymbolic(Document doc, Element element, View activeView, double viewScale, PlanLineReadCache readCache);
}
