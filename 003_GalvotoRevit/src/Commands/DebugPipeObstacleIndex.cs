/*
 * Builds a spatial index of placement obstacles for the current selection, for debugging. The
 * Revit data builder and then the custom data builder produce tagging data, and element geometries
 * are derived from it. Selected elements that those geometries do not cover are added as
 * supplemental geometry. Collision geometry is added too, except for elements already supplied as
 * supplemental. Every geometry is marked blocking before the index is built, and view obstacles
 * are seeded into it last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Topology.PipeGrouping;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Commands;

internal static class DebugPipeObstacleIndex
{
    public static SpatialIndex Build(
        IServiceProvider services,
        RuntimeGalvotoSettings config,
        Document doc,
        View view,
        ICollection<ElementId> selectedElementIds)
    {
        var rawResult = services.GetRequiredService<IRevitDataBuilder>()
            .Build(config, selectedElementIds, null);
        var builder = services.GetRequiredService<ICustomDataBuilder>();
        var taggingData = builder.Build(rawResult.TaggingData, config);
        var geometries = PlacementEngine.BuildElementGeometries(taggingData);

        // The set of mapped element ids keeps this builder from duplicating elements already in
        // the element geometries.
        var supplementalGeometries = DebugSelectedGeometryBuilder.BuildUnmappedSelectedGeometry(
            services, config, rawResult.TaggingData.ViewContext, doc, view,
            selectedElementIds, ReadOnlySetHelper.Create(geometries.Select(g => g.ElementId.ElementId).ToHashSet()));

        var supplementalIds = supplementalGeometries.Select(sg => sg.ElementId).ToHashSet();

        // Filtering on supplemental ids stops one element from being indexed twice, once as
        // collision geometry and once as supplemental geometry.
        var collisionGeometries = CollisionGeometryBuilder
            .BuildAll(rawResult.CollisionElements, rawResult.TaggingData.ViewContext.NonBlockingElementIds)
            .Where(g => !supplementalIds.Contains(g.ElementId));

        // Whatever non-blocking flag the earlier builders set is overridden, so every element in
        // the index counts as an obstacle.
        var spatialIndex = PlacementOrchestrator.BuildSpatialIndex(
            geometries.Concat(collisionGeometries).Concat(supplementalGeometries)
                .Select(g => g with { IsNonBlocking = false }).ToList());

        // Seeding runs on the finished index, so view obstacles are added alongside the element
        // geometries.
        ViewObstacleIndexSeeder.SeedAll(spatialIndex, rawResult.ViewObstacles);

        return spatialIndex;
    }
}
