using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Entry point of placement: builds the placement geometry of a pipeline model and of the view's
/// collision elements, and runs the placement passes over a run's candidates.
/// </summary>
public sealed partial class PlacementEngine
{
    /// <summary>
    /// Placement geometry of every element the model holds, in model group order. In a view with
    /// per-element view geometry (sections), each element is projected into the view; an element
    /// the view does not show, or that cannot be projected, is left out.
    /// </summary>
    public static IReadOnlyList<ElementPlacementGeometry> BuildElementGeometries(PipelineModel model)
    {
        Guard.ThrowIfNull(model);
        var builder = new ElementGeometryBuilder(model.ViewContext.NonBlockingElementIds);
        var viewInput = model.ViewPlacementGeometry;
        var results = new List<ElementPlacementGeometry>();
        foreach (var element in AllElements(model))
        {
            var baseline = builder.Build(element);
            if (baseline is null)
                continue;
            if (viewInput is null)
            {
                results.Add(baseline);
                continue;
            }

            if (!viewInput.ElementGeometryById.TryGetValue(element.ElementId, out var viewGeometry)
                || !PlacementGeometryBuilder.TryBuild(viewGeometry, out var placementGeometry))
                continue;
            var projected = ViewElementPlacementGeometryProjector.Project(
                element, baseline, viewGeometry, placementGeometry!, viewInput.Context.CoordinateFrame);
            if (projected.Geometry is null)
            {
                Logger.Debug($"PlacementEngine: element {element.ElementId} not projected into the view: {projected.Failure}");
                continue;
            }

            results.Add(projected.Geometry);
        }

        return results;
    }

    /// <summary>
    /// Placement geometry of the view's collision elements. In a view with per-element view
    /// geometry, each blocker is projected into the view; a blocker the view does not show is left out.
    /// </summary>
    public static IReadOnlyList<ElementPlacementGeometry> BuildCollisionElementGeometries(
        IReadOnlyList<RawCollisionElement> collisionElements,
        IReadOnlyCollection<ElementKey>? nonBlockingElementIds,
        ViewPlacementGeometryInput? viewPlacementGeometry)
    {
        Guard.ThrowIfNull(collisionElements);
        var baselines = CollisionGeometryBuilder.BuildAll(collisionElements, nonBlockingElementIds);
        if (viewPlacementGeometry is null)
            return baselines;

        var results = new List<ElementPlacementGeometry>(baselines.Count);
        foreach (var baseline in baselines)
        {
            if (!viewPlacementGeometry.ElementGeometryById.TryGetValue(baseline.ElementId, out var viewGeometry)
                || !PlacementGeometryBuilder.TryBuild(viewGeometry, out var placementGeometry))
                continue;
            var projected = ViewElementPlacementGeometryProjector.ProjectBlocker(baseline, viewGeometry, placementGeometry!);
            if (projected.Geometry is not null)
                results.Add(projected.Geometry);
        }

        return results;
    }

    /// <inheritdoc cref="BuildCollisionElementGeometries"/>
    public static IReadOnlyList<ElementPlacementGeometry> BuildCollisionGeometries(
        IReadOnlyList<RawCollisionElement> collisionElements,
        IReadOnlyCollection<ElementKey>? nonBlockingElementIds,
        ViewPlacementGeometryInput? viewPlacementGeometry)
        => BuildCollisionElementGeometries(collisionElements, nonBlockingElementIds, viewPlacementGeometry);

    private static IEnumerable<NormalizedElement> AllElements(PipelineModel model)
        => model.Ducts.Cast<NormalizedElement>()
            .Concat(model.FlexDucts)
            .Concat(model.DuctFittings)
            .Concat(model.DuctAccessories)
            .Concat(model.AirTerminals)
            .Concat(model.MechanicalEquipment)
            .Concat(model.GenericModels)
            .Concat(model.Pipes)
            .Concat(model.PipeFittings)
            .Concat(model.PipeAccessories);
}
