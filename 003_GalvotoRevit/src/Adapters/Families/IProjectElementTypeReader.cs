/*
 * Declares a reader of candidate element types per ElementGroup, either for one group or as a
 * dictionary over several groups, with an opt-in for linked duct types.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>Adapter abstraction for reading candidate element types.</summary>
public interface IProjectElementTypeReader
{
    IReadOnlyList<ProjectElementType> Read(ElementGroup group);

    IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectElementType>> Read(
        IReadOnlyList<ElementGroup> groups,
        bool includeLinkedDuctTypes = false);
}

public enum ProjectElementTypeSource
{
    Standard,
    Fabrication
}
