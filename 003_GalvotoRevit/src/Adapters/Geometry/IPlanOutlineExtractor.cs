using Autodesk.Revit.DB;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Extracts plan outlines of Revit elements.
/// </summary>
public interface IPlanOutlineExtractor
{
    /// <summary>Plan outline of the element in the given view.</summary>
    IReadOnlyList<RawPoint> Extract(Element element, View planView);

    /// <summary>Outline of the element's physical extent.</summary>
    IReadOnlyList<RawPoint> ExtractPhysical(Element element, View planView);

    /// <summary>Outline of the element's plan face visible in the given view.</summary>
    IReadOnlyList<RawPoint> ExtractVisiblePlanFace(Element element, View planView);

    /// <summary>Outline of the element limited to its extent in the given view.</summary>
    IReadOnlyList<RawPoint> ExtractWithViewOnlyExtent(Element element, View planView);
}
