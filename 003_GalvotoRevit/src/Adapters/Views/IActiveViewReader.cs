using Autodesk.Revit.DB;

namespace Galvoto.Revit.Adapters.Views;

/// <summary>Adapter abstraction for reading Revit active-view metadata.</summary>
public interface IActiveViewReader
{
    /// <summary>
    /// Reads the active view context.
    /// </summary>
    ActiveViewSnapshot Read();
}
