/*
 * Finds a model-space point for an element's tag by building placement geometry from its view
 * geometry and unprojecting the view anchor at depth zero. It returns null when the element is
 * absent, its stored id differs from the key, or the build fails.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Placement;

public static class ViewTagAnchorResolver
{
    public static Point3D? ResolveModelAnchor(ElementKey elementId, ViewPlacementGeometryInput input)
    {
        if (input is null)
            throw new ArgumentNullException(nameof(input));

        if (!input.ElementGeometryById.TryGetValue(elementId, out var geometry)
            || geometry.ElementId != elementId
            || !PlacementGeometryBuilder.TryBuild(geometry, out var placement))
        {
            return null;
        }

        return input.Context.CoordinateFrame.UnprojectViewPointToModelMm(
            placement.ViewAnchorPointMm,
            depthMm: 0);
    }
}
