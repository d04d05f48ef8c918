/*
 * Reads the active view of the current Revit context into an ActiveViewSnapshot. It copies the
 * view's id, name, scale, template and crop flags and level name, and reduces its ViewType to the
 * smaller RevitViewKind set. Each Read call reads the context again, so the snapshot reflects
 * whichever view is active at that moment.
 */
using System;
using Autodesk.Revit.DB;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Adapters.Views;

public sealed class RevitActiveViewReader : IActiveViewReader
{
    private readonly IRevitContextAccessor _contextAccessor;

    public RevitActiveViewReader(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    public ActiveViewSnapshot Read()
    {
        var view = _contextAccessor.GetRequiredContext().ActiveView;
        // A missing active view throws instead of producing a partial snapshot.
        if (view is null)
            throw new InvalidOperationException(
                "ReadActiveView: no active view is available in the current Revit context. " +
                "Open a view before calling this reader.");
        // LevelName is null when the view has no generating level, because GenLevel is then null.
        return new ActiveViewSnapshot(
            ViewId: view.Id.GetIdValue().ToString(),
            ViewName: view.Name,
            Kind: MapViewKind(view.ViewType),
            Scale: view.Scale,
            IsTemplate: view.IsTemplate,
            CropBoxActive: view.CropBoxActive,
            LevelName: view.GenLevel?.Name);
    }

    private static RevitViewKind MapViewKind(ViewType viewType)
    {
        // Only the five listed types map to named kinds; every other ViewType, such as a drafting
        // view or schedule, becomes Unknown.
        return viewType switch
        {
            ViewType.FloorPlan => RevitViewKind.FloorPlan,
            ViewType.CeilingPlan => RevitViewKind.CeilingPlan,
            ViewType.Section => RevitViewKind.Section,
            ViewType.Elevation => RevitViewKind.Elevation,
            ViewType.ThreeD => RevitViewKind.ThreeD,
            _ => RevitViewKind.Unknown,
        };
    }
}
