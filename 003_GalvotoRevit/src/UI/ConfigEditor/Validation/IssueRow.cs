/*
 * One display row built by IssuePresenter: its text, its severity, its target node, and any other
 * involved nodes, which are null when there are none.
 */
using System.Collections.Generic;

using Galvoto.Compute.Configuration.Validation;

namespace Galvoto.Revit.UI.ConfigEditor.Validation;

public sealed record IssueRow(
    string Title,
    string Description,
    ValidationSeverity Severity,
    MappingNodeId NodeId,
    IReadOnlyList<MappingNodeId> RelatedNodeIds = null);
