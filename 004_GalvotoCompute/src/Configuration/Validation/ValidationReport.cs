using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Configuration.Validation;

/// <summary>
/// The result of running a rule set: one diagnostic list, indexable by subtree and by
/// severity. Save gating reads <see cref="HasBlocking"/>; the UI reads <see cref="For"/>
/// per node.
/// </summary>
public sealed class ValidationReport
{
    private readonly IReadOnlyList<Diagnostic> _diagnostics;

    public ValidationReport(IReadOnlyList<Diagnostic> diagnostics)
    {
        // Stored without copying, so later changes to the caller's list show through All,
        // HasBlocking, For and Under.
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    }

    public IReadOnlyList<Diagnostic> All => _diagnostics;

    /// <summary>
    /// True when any diagnostic is an <see cref="ValidationSeverity.Error"/>;
    /// warnings are advisory and do not count.
    /// </summary>
    public bool HasBlocking => _diagnostics.Any(d => d.Severity == ValidationSeverity.Error);

    /// <summary>
    /// Diagnostics attached to exactly this node.
    /// </summary>
    public IReadOnlyList<Diagnostic> For(MappingNodeId nodeId) =>
        _diagnostics.Where(d => d.NodeId == nodeId).ToArray();

    /// <summary>
    /// Diagnostics at this node or anywhere inside it: <c>Under(group)</c> covers
    /// every instance, selector, and binding of that group, which is how a node with
    /// nothing of its own to point at still surfaces what went wrong.
    /// </summary>
    public IReadOnlyList<Diagnostic> Under(MappingNodeId nodeId) =>
        _diagnostics.Where(d => IsUnder(d.NodeId, nodeId)).ToArray();

    /// <summary>
    /// For example, scope ("Duct", "A") takes ("Duct", "A", "s1", "b2") and itself, but not
    /// ("Duct", "B") or ("duct", "A").
    /// </summary>
    private static bool IsUnder(MappingNodeId candidate, MappingNodeId scope)
    {
        // Hierarchical match: every level the scope names must equal the candidate's.
        // Groups match ordinally; the deeper axes are exact, ordinal string matches
        // (the id layout is defined by its producers).
        if (!string.Equals(candidate.ElementGroup, scope.ElementGroup, StringComparison.Ordinal))
            return false;
        // A null scope axis is a wildcard. A set one rejects a candidate that leaves that axis
        // null.
        if (scope.InstanceName != null &&
            !string.Equals(candidate.InstanceName, scope.InstanceName, StringComparison.Ordinal))
            return false;
        if (scope.SelectorId != null &&
            !string.Equals(candidate.SelectorId, scope.SelectorId, StringComparison.Ordinal))
            return false;
        if (scope.BindingId != null &&
            !string.Equals(candidate.BindingId, scope.BindingId, StringComparison.Ordinal))
            return false;
        if (scope.ContentType != null &&
            !string.Equals(candidate.ContentType, scope.ContentType, StringComparison.Ordinal))
            return false;

        // Each axis is checked on its own. A scope that sets a deeper axis while leaving a
        // shallower one null matches every value of the shallower one.
        return true;
    }
}
