/*
 * Records one validation finding with its rule, kind, severity and mapping node, plus optional
 * family, tag and related-value context, and renders it as one log line.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Configuration.Validation;

public sealed record Diagnostic(
    string RuleId,
    string Kind,
    ValidationSeverity Severity,
    MappingNodeId NodeId,
    string? ElementFamilyName = null,
    string? ElementFamilyTypeName = null,
    string? TagFamilyName = null,
    string? TagFamilyTypeName = null,
    string? RawValue = null,
    IReadOnlyList<string>? RelatedValues = null,
    IReadOnlyList<MappingNodeId>? RelatedNodeIds = null)
{
    public string ToLogString()
    {
        var context = string.Join(" / ",
            new[] { NodeId.ElementGroup, NodeId.InstanceName, ElementFamilyName }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
        // Blank parts are dropped. For example, kind "Missing" with group "Duct" and no instance
        // or family gives "Missing (Duct)", and with no parts it gives the kind alone.
        return string.IsNullOrEmpty(context) ? Kind : $"{Kind} ({context})";
    }
}
