using System.Linq;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Which inputs the resolved tag footprint bounds were taken from.
/// </summary>
public enum TagFootprintSource
{
    /// <summary>
    /// None also results when text is rejected and there is no geometry.
    /// </summary>
    None,
    TextOnly,
    ExportedGeometryOnly,
    TextAndExportedGeometry
}
