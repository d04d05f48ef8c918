using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Configuration
{
    /// <summary>One host parameter whose displayed value a placed tag shows; OwnerRole says whether it sits on the instance or its type.</summary>
    internal sealed record HostParameterMatch(
        long HostElementId,
        string OwnerRole,
        BuiltInParameter BuiltInParameter,
        string DisplayValue);

    /// <summary>An element a placed tag is attached to.</summary>
    internal sealed record TaggedHostEvidence(
        long ElementId,
        string CategoryName,
        string ElementGroup,
        string FamilyName,
        string TypeName,
        long? CategoryId);

    /// <summary>What one placed tag shows and which host parameters its text matches.</summary>
    internal sealed record PlacedTagEvidence(
        long TagElementId,
        long? CategoryId,
        string CategoryName,
        string FamilyName,
        string TypeName,
        IReadOnlyList<string> RenderedTextValues,
        bool? IsOrphaned,
        IReadOnlyList<TaggedHostEvidence> TaggedHosts,
        IReadOnlyList<HostParameterMatch> ExactMatchParameters,
        IReadOnlyList<HostParameterMatch> SubstringMatchParameters,
        bool ParameterMatchLimitReached,
        List<string> ReadErrors);
}
