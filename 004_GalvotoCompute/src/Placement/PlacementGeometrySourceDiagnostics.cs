/*
 * Writes performance diagnostic lines that summarize placement geometry, spatial-index contents
 * and secondary forbidden-space sources. Each writer returns before doing any counting when the
 * logger is disabled, so these aggregates cost nothing in normal runs. Element counts treat
 * missing collections as zero, and both index writers use DescribeSources to list the busiest
 * (element, kind) groups in the index.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Placement;

internal static class PlacementGeometrySourceDiagnostics
{
    internal static void WriteGeometryAndIndex(
        string stage,
        IReadOnlyList<ElementPlacementGeometry> elements,
        SpatialIndex index)
    {
        if (!AutoTagPerformanceDiagnosticsLogger.Enabled)
        {
            return;
        }

        // Unique entries feed both the entry count and the top-source ranking.
        var entries = index.GetUniqueEntries();
        // Null collections on an element count as zero rather than failing the log line.
        var footprintPolygonCount = elements.Sum(
            element => element.FootprintPolygons?.Count ?? 0);
        var occupiedRingCount = elements.Sum(
            element => element.OccupiedRegions?.Count ?? 0);
        AutoTagPerformanceDiagnosticsLogger.Write(
            $"GEOMETRY_INDEX stage={stage} elements={elements.Count} " +
            $"entries={entries.Count} " +
            $"footprintPolygons={footprintPolygonCount} " +
            $"occupiedRings={occupiedRingCount} " +
            $"topSources=[{DescribeSources(entries, 5)}]");
        AutoTagPerformanceDiagnosticsLogger.Write(
            $"GEOMETRY_SUMMARY stage={stage} elements={elements.Count} " +
            $"footprintVertices={elements.Sum(element => element.FootprintPolygons?.Sum(polygon => polygon?.Length ?? 0) ?? 0)} " +
            $"occupiedVertices={elements.Sum(element => element.OccupiedRegions?.Sum(ring => ring?.Count ?? 0) ?? 0)} " +
            $"visibleLines={elements.Sum(element => element.VisibleLines?.Count ?? 0)} " +
            $"graphicLines={elements.Sum(element => element.VisibleGraphics?.Lines.Count ?? 0)} " +
            $"graphicFills={elements.Sum(element => element.VisibleGraphics?.Fills.Count ?? 0)}");
    }

    internal static void WriteIndex(string stage, SpatialIndex index)
    {
        if (!AutoTagPerformanceDiagnosticsLogger.Enabled)
        {
            return;
        }

        var entries = index.GetUniqueEntries();
        AutoTagPerformanceDiagnosticsLogger.Write(
            $"SPATIAL_INDEX stage={stage} entries={entries.Count} " +
            $"topSources=[{DescribeSources(entries, 5)}]");
    }

    /// <summary>
    /// Groups entries by (ElementId, Kind), ranks the groups by entry count in descending order,
    /// breaks ties by element id and then by kind, keeps at most maximumSources groups, and joins
    /// them as "id/kind:count". For example, three entries for A/Line and one for B/Fill give
    /// "A/Line:3,B/Fill:1".
    /// </summary>
    internal static string DescribeSources(
        IEnumerable<SpatialEntry> entries,
        int maximumSources)
    {
        return string.Join(
            ",",
            entries
                .GroupBy(entry => (entry.ElementId, entry.Kind))
                .Select(group => new
                {
                    group.Key.ElementId,
                    group.Key.Kind,
                    Count = group.Count(),
                })
                .OrderByDescending(source => source.Count)
                .ThenBy(source => source.ElementId)
                .ThenBy(source => source.Kind)
                .Take(maximumSources)
                .Select(source => $"{source.ElementId}/{source.Kind}:{source.Count}"));
    }

    internal static void WriteSecondarySources(
        Galvoto.Compute.Elements.ElementKey hostElementId,
        SecondaryCenterSpaceModel model)
    {
        if (!AutoTagPerformanceDiagnosticsLogger.Enabled)
        {
            return;
        }

        // The top three sources are ranked by original polygon count, with ties broken by source
        // element id. Each one reports its polygon, union-ring and union-vertex counts.
        var sources = model.SourceForbiddenSpaces;
        // This query is deferred and only runs inside the string.Join of the final message.
        var topSources = sources
            .OrderByDescending(source => source.OriginalPolygons.Count)
            .ThenBy(source => source.SourceElementId)
            .Take(3)
            .Select(source =>
                $"{source.SourceKey}:polygons={source.OriginalPolygons.Count}," +
                $"rings={source.UnionRings.Count},vertices=" +
                $"{source.UnionRings.Sum(ring => ring.Count)}");

        AutoTagPerformanceDiagnosticsLogger.Write(
            $"SECONDARY_SOURCE_SUMMARY host={hostElementId} " +
            $"sources={sources.Count} " +
            $"originalPolygons={sources.Sum(source => source.OriginalPolygons.Count)} " +
            $"unionRings={sources.Sum(source => source.UnionRings.Count)} " +
            $"unionVertices={sources.Sum(source => source.UnionRings.Sum(ring => ring.Count))} " +
            $"topSources=[{string.Join(";", topSources)}]");
    }
}
