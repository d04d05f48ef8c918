#nullable enable

using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Where a tagging run reads its obstacles: the whole view, or only near the selected hosts (their plan
/// regions widened by the tag reach). Resolved once per run and shared by every obstacle reader.
/// </summary>
public sealed class ObstacleReadArea
{
    private ObstacleReadArea(ViewLocalCollisionScope? scope)
    {
        Scope = scope;
    }

    /// <summary>Every obstacle of the view is read.</summary>
    public static ObstacleReadArea WholeView { get; } = new(null);

    /// <summary>Null when the whole view is read.</summary>
    internal ViewLocalCollisionScope? Scope { get; }

    /// <summary>
    /// The regions around the selected hosts and the linked hosts' bounds; the whole view when there is no
    /// selection, the view is not a plan, or a host's bounds cannot be read.
    /// </summary>
    internal static ObstacleReadArea NearSelectedHosts(
        Document document,
        View view,
        ICollection<ElementId>? selectedElementIds,
        TagMappingConfiguration? tagMapping,
        IReadOnlyList<BoundingBoxXYZ> linkedHostBounds,
        double linkedMaximumInsulationThicknessMm)
    {
        var scope = ViewLocalCollisionScope.Create(
            document,
            view,
            selectedElementIds,
            tagMapping,
            linkedHostBounds as IReadOnlyCollection<BoundingBoxXYZ> ?? [.. linkedHostBounds],
            linkedMaximumInsulationThicknessMm);
        return scope is null ? WholeView : new ObstacleReadArea(scope);
    }
}
