using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>Adapter abstraction for reading candidate tag families and types.</summary>
public interface IProjectTagTypeReader
{
    /// <summary>
    /// The Revit implementation returns an empty list for a group missing from the batch result.
    /// </summary>
    IReadOnlyList<ProjectTagType> Read(ElementGroup group);
    IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectTagType>> Read(IReadOnlyList<ElementGroup> groups);
}

public enum ProjectTagTypeSource
{
    Standard,
    Fabrication
}
