namespace Galvoto.Revit.Adapters.Documents;

/// <summary>Adapter abstraction for reading the active Revit document.</summary>
public interface IActiveDocumentReader
{
    /// <summary>
    /// Reads the active document from the Revit API.
    /// </summary>
    /// <returns>A typed snapshot of the currently active document.</returns>
    ActiveDocumentSnapshot Read();
}
