/*
 * Converts a validation report into editor issues. IssuePresenter first turns the report into
 * display rows. Each row then gets its severity mapped to the editor's two levels and a target
 * that tells the editor where to send the user. The target depends on the caller's preset domain,
 * because only element groups visible in that domain route to Element Setup. It also depends on
 * the full report, which is queried again per node to decide whether a remove action is offered.
 */
using System.Collections.Generic;
using System.Linq;

using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Revit.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor.Validation;

public static class ConfigEditorIssueAdapter
{
    /// <summary>
    /// Rows of these kinds get the RemovableContentType action. They are the same four kinds whose
    /// IssuePresenter text tells the user to click Fix, so the wording and the action stay paired.
    /// </summary>
    private static readonly HashSet<string> RemovableContentTypeKinds = new(System.StringComparer.Ordinal)
    {
        "UnsupportedCoveredContentType",
        "UnsupportedAtomicContentType",
        "InvalidCoveredContentType",
        "InvalidAtomicContentType",
    };

    public static IReadOnlyList<ConfigEditorIssue> ToConfigEditorIssues(
        ValidationReport report,
        TagMappingPresetDomain domain)
    {
        Guard.ThrowIfNull(report);

        return IssuePresenter.Present(report)
            .Select(row => ToConfigEditorIssue(row, report, domain))
            .ToArray();
    }

    private static ConfigEditorIssue ToConfigEditorIssue(
        IssueRow row,
        ValidationReport report,
        TagMappingPresetDomain domain)
    {
        // Rows are only Error or Warning because IssuePresenter drops Unknown, so everything else
        // maps to Warning.
        var severity = row.Severity == ValidationSeverity.Error
            ? ConfigIssueSeverity.Error
            : ConfigIssueSeverity.Warning;

        return new ConfigEditorIssue(
            row.Title,
            row.Description,
            ToTarget(row.NodeId, report, domain),
            severity);
    }

    private static ConfigEditorIssueTarget ToTarget(
        MappingNodeId nodeId,
        ValidationReport report,
        TagMappingPresetDomain domain)
    {
        // Routes to Element Setup only when the group text is non-empty, names an ElementGroup
        // ignoring case, and is visible in the domain. Anything else, including a group that does
        // not parse, routes to Presets.
        var targetsElementSetup =
            !string.IsNullOrEmpty(nodeId.ElementGroup)
            && System.Enum.TryParse(nodeId.ElementGroup, ignoreCase: true, out ElementGroup group)
            && ConfigEditorMappingScope.IsVisibleElementGroup(domain, group);
        // Checks every diagnostic on the node, not only those merged into this row, so a node
        // carrying any removable kind gets the action.
        var hasRemovableDiagnostic = report.For(nodeId).Any(d =>
            RemovableContentTypeKinds.Contains(d.Kind));
        // An empty group string is passed on as null, so the target carries no group.
        return new ConfigEditorIssueTarget(
            targetsElementSetup ? "Element Setup" : "Presets",
            string.IsNullOrEmpty(nodeId.ElementGroup) ? null : nodeId.ElementGroup,
            nodeId.InstanceName,
            nodeId.ContentType,
            hasRemovableDiagnostic ? "RemovableContentType" : null,
            nodeId.SelectorId,
            nodeId.BindingId);
    }
}
