using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>Adapter abstraction for reading loaded family symbols from Revit.</summary>
public interface ILoadedFamilyReader
{
    /// <summary>
    /// Reads the loaded family symbol families from the currently active document.
    /// </summary>
    LoadedFamiliesSnapshot Read(IReadOnlyCollection<ElementGroup> tagGroups);
}
