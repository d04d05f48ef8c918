/*
 * Builds the two-level scope pickers from family/type members and their element counts in the
 * active view. Build drops members whose count is zero. The constructor then groups the remaining
 * members by primary key into secondary options, and derives the primary options from the same
 * members. Both option lists sort by count, highest first, with ties broken by display name
 * ignoring case. SecondariesOf reads the per-primary lookup, and Resolve filters the stored
 * members against a selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// One family/type pairing, with the primary and secondary keys it falls under and its element
/// count in the active view.
/// </summary>
public sealed record ParameterSyncScopeMember(
    string FamilyName,
    string TypeName,
    string PrimaryKey,
    string PrimaryDisplay,
    string SecondaryKey,
    string SecondaryDisplay,
    int ActiveViewElementCount);

public sealed record ParameterSyncPrimaryOption(
    string Key,
    string DisplayName,
    int ActiveViewElementCount,
    int SecondaryCount)
{
    /// <summary>The element count carries its own "in this view" framing for the dropdown subtitle.</summary>
    public string ActiveViewElementCountDisplay => $"{ActiveViewElementCount} in view";
}

public sealed record ParameterSyncSecondaryOption(
    string Key,
    string DisplayName,
    int ActiveViewElementCount)
{
    /// <summary>The element count carries its own "in this view" framing for the dropdown subtitle.</summary>
    public string ActiveViewElementCountDisplay => $"{ActiveViewElementCount} in view";
}

/// <summary>
/// Two-level taxonomy for the scope pickers: each primary paired with its secondaries,
/// ordered by the number of elements they have in the active view.
/// </summary>
public sealed class ParameterSyncScopeCatalog
{
    /// <summary>
    /// Holds the members after Build's zero-count filter, so Resolve can only return members that
    /// appear in the pickers.
    /// </summary>
    private readonly IReadOnlyList<ParameterSyncScopeMember> _members;
    private readonly Dictionary<string, IReadOnlyList<ParameterSyncSecondaryOption>> _secondariesByPrimary;

    private ParameterSyncScopeCatalog(
        ParameterSyncRevitElementGroup group,
        IReadOnlyList<ParameterSyncScopeMember> members)
    {
        Group = group;
        _members = members;
        // Keys are compared ordinally, so they are case-sensitive. Display names come from the
        // first member in each group. For example, two members under secondary "A" with counts 3
        // and 2 give one option with count 5.
        _secondariesByPrimary = members
            .GroupBy(member => member.PrimaryKey, StringComparer.Ordinal)
            .ToDictionary(
                primary => primary.Key,
                primary => (IReadOnlyList<ParameterSyncSecondaryOption>)primary
                    .GroupBy(member => member.SecondaryKey, StringComparer.Ordinal)
                    .Select(secondary => new ParameterSyncSecondaryOption(
                        secondary.Key,
                        secondary.First().SecondaryDisplay,
                        secondary.Sum(member => member.ActiveViewElementCount)))
                    .OrderByDescending(option => option.ActiveViewElementCount)
                    .ThenBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                StringComparer.Ordinal);
        // Must run after _secondariesByPrimary is filled, because the indexer reads it. The lookup
        // cannot miss, since both groupings come from the same members.
        Primaries = members
            .GroupBy(member => member.PrimaryKey, StringComparer.Ordinal)
            .Select(primary => new ParameterSyncPrimaryOption(
                primary.Key,
                primary.First().PrimaryDisplay,
                primary.Sum(member => member.ActiveViewElementCount),
                _secondariesByPrimary[primary.Key].Count))
            .OrderByDescending(option => option.ActiveViewElementCount)
            .ThenBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static ParameterSyncScopeCatalog Empty(ParameterSyncRevitElementGroup group)
        => new(group, Array.Empty<ParameterSyncScopeMember>());

    /// <summary>
    /// A member counted 0 is removed here, so it never appears in Primaries, SecondariesOf or
    /// Resolve.
    /// </summary>
    public static ParameterSyncScopeCatalog Build(
        ParameterSyncRevitElementGroup group,
        IReadOnlyList<ParameterSyncScopeMember> members)
        => new(group, members.Where(member => member.ActiveViewElementCount > 0).ToArray());

    public ParameterSyncRevitElementGroup Group { get; }
    public IReadOnlyList<ParameterSyncPrimaryOption> Primaries { get; }

    /// <summary>
    /// An unknown primary key returns an empty list instead of throwing.
    /// </summary>
    public IReadOnlyList<ParameterSyncSecondaryOption> SecondariesOf(string primaryKey)
        => _secondariesByPrimary.TryGetValue(primaryKey, out IReadOnlyList<ParameterSyncSecondaryOption>? secondaries)
            ? secondaries
            : Array.Empty<ParameterSyncSecondaryOption>();

    /// <summary>
    /// A selection made for a different element group returns nothing. Otherwise Covers decides for
    /// each member.
    /// </summary>
    public IReadOnlyList<ParameterSyncScopeMember> Resolve(ParameterSyncScopeSelection selection)
        => selection.RevitGroup == Group
            ? _members.Where(member => selection.Covers(member.PrimaryKey, member.SecondaryKey)).ToArray()
            : Array.Empty<ParameterSyncScopeMember>();
}

/// <summary>
/// A parameter in scope for one run, annotated with the sections whose view is missing it.
/// </summary>
public sealed record ParameterSyncParameterCoverage(
    ParameterSyncParameterOption Option,
    IReadOnlyList<string> MissingIn)
{
    /// <summary>
    /// A parameter is common when no section's view is missing it.
    /// </summary>
    public bool IsCommon => MissingIn.Count == 0;
}
