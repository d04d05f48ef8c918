/*
 * Blocks a command when the active view is not a floor plan or ceiling plan, and also accepts
 * sections when constructed with section support. The command name passed in appears in both the
 * message and the fix hint. The two supported-view phrasings switch on the same flag, so the
 * message and hint always agree.
 */
using System.Collections.Generic;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Healthcheck.Checks;

/// <summary>
/// Blocks AutoTag and Auto IndexTag when the active view is not a floor plan, ceiling plan,
/// or (for AutoTag) a section.
/// </summary>
public class SupportedViewTypeCheck : IHealthcheck
{
    private readonly string _commandName;
    /// <summary>
    /// When false, sections are rejected like any other unsupported view kind.
    /// </summary>
    private readonly bool _supportsSections;

    public SupportedViewTypeCheck(string commandName, bool supportsSections)
    {
        _commandName = commandName;
        _supportsSections = supportsSections;
    }

    public string Name => nameof(SupportedViewTypeCheck);

    public IEnumerable<HealthcheckIssue> Run(ActiveDocumentSnapshot documentSnapshot, ActiveViewSnapshot activeViewSnapshot)
    {
        if (!documentSnapshot.Exists)
            yield break;

        var kind = activeViewSnapshot.Kind;
        if (kind == RevitViewKind.FloorPlan
            || kind == RevitViewKind.CeilingPlan
            || (_supportsSections && kind == RevitViewKind.Section))
            yield break;

        // A null view name becomes empty quotes in the message.
        var viewName = activeViewSnapshot.ViewName ?? string.Empty;
        // Only 3D views and elevations get a kind-specific label. Other kinds, including a section
        // rejected by this check, are named by view name alone.
        var viewDescription = kind switch
        {
            RevitViewKind.ThreeD => $"the 3D view '{viewName}'",
            RevitViewKind.Elevation => $"the elevation '{viewName}'",
            _ => $"'{viewName}'"
        };
        var supportedList = _supportsSections
            ? "floor plans, ceiling plans, and sections"
            : "floor and ceiling plans";

        var viewKindDescription = _supportsSections
            ? "floor plan, ceiling plan, or section"
            : "floor plan or ceiling plan";
        yield return new HealthcheckIssue(
            CheckSeverity.Block,
            $"{_commandName} can't run in {viewDescription}. It works in {supportedList}.",
            $"Open a {viewKindDescription}, then run {_commandName} again.");
    }
}
