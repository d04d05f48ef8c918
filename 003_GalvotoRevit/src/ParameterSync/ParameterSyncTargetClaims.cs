using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.ParameterSync;

internal static class ParameterSyncTargetClaims
{
    /// <summary>
    /// Conflict decision for one section: the first other section that claims this target
    /// AND shares at least one family/type member with this section.
    /// </summary>
    public static ParameterSyncSectionClaim? FindClaimingSection(
        IReadOnlyList<ParameterSyncScopeMember> sectionMembers,
        string targetStableKey,
        IReadOnlyList<ParameterSyncSectionClaim> otherSections)
    {
        // A section without members can share none, so it never conflicts.
        if (sectionMembers.Count == 0)
        {
            return null;
        }

        // Overlap is judged by family and type names, not by picker keys.
        var identities = sectionMembers
            .Select(member => (member.FamilyName, member.TypeName))
            .ToHashSet();

        // When several sections qualify, the earliest in otherSections wins.
        return otherSections.FirstOrDefault(other =>
            other.TargetStableKeys.Contains(targetStableKey, StringComparer.Ordinal)
            && other.Members.Any(member => identities.Contains((member.FamilyName, member.TypeName))));
    }
}
