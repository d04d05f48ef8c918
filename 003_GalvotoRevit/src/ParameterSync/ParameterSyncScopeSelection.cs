using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Which of the focused element's synced parameters a push should touch - one
/// primary key across every secondary key, or a chosen set of secondary keys,
/// within one <see cref="RevitGroup"/>.
/// </summary>
public sealed record ParameterSyncScopeSelection(
    ParameterSyncRevitElementGroup RevitGroup,
    string PrimaryKey,
    ParameterSyncSecondaryScope Secondary)
{
    /// True when a mapping at (<paramref name="primaryKey"/>,
    /// <paramref name="secondaryKey"/>) is in scope.
    public bool Covers(string primaryKey, string secondaryKey)
        => string.Equals(primaryKey, PrimaryKey, StringComparison.Ordinal) && Includes(secondaryKey);

    /// True when <paramref name="secondaryKey"/> is wanted, whatever its primary key.
    public bool Includes(string secondaryKey)
        => Secondary is ParameterSyncSecondaryScope.All
           || (Secondary is ParameterSyncSecondaryScope.Chosen chosen
               && chosen.Keys.Contains(secondaryKey, StringComparer.Ordinal));

    /// Identity of the in-scope set, for the memo cache key.
    public string CacheKey => Secondary is ParameterSyncSecondaryScope.Chosen chosen
        ? string.Join("|", new[] { RevitGroup.ToString(), PrimaryKey, "chosen" }
            .Concat(chosen.Keys.OrderBy(key => key, StringComparer.Ordinal)))
        : $"{RevitGroup}|{PrimaryKey}|all";
}

/// <summary>
/// The secondary axis of a scope - which keys the choice ranges over
/// across the fixed primary axis.
/// </summary>
public abstract record ParameterSyncSecondaryScope
{
    /// <summary>
    /// Private, so only the nested All and Chosen records can derive and the set of scopes stays
    /// closed.
    /// </summary>
    private ParameterSyncSecondaryScope()
    {
    }

    /// Every key on the secondary axis.
    public sealed record All : ParameterSyncSecondaryScope;

    /// The keys at <see cref="Keys"/>.
    public sealed record Chosen : ParameterSyncSecondaryScope
    {
        public Chosen(IReadOnlyList<string> keys)
        {
            // An empty choice is rejected; a scope covering nothing is never built.
            if (keys.Count == 0)
                throw new ArgumentException("A chosen scope needs at least one key.", nameof(keys));
            // Duplicates dropped and sorted ordinally so equal sets list keys alike, e.g.
            // ["b","a","b"] gives ["a","b"].
            Keys = keys.Distinct(StringComparer.Ordinal).OrderBy(key => key, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Always distinct, ordinally sorted and non-empty.
        /// </summary>
        public IReadOnlyList<string> Keys { get; }
    }
}
