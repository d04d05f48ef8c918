/*
 * Groups the read caches for one extraction: system abbreviations and plan outlines keyed by
 * element id, plan lines, and plan line sets keyed by view id and host elevation.
 */
using System.Collections.Generic;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Runtime;

internal sealed class RevitExtractionReadCaches
{
    public SuccessfulReadCache<long, string> SystemAbbreviations { get; } = new();

    public PlanLineReadCache PlanLines { get; } = new();

    public SuccessfulReadCache<long, IReadOnlyList<RawPoint>> PlanOutlines { get; } = new();

    /// <summary>
    /// HostZ is a double compared for exact equality inside the tuple, so an elevation that differs
    /// slightly is a cache miss.
    /// </summary>
    public SuccessfulReadCache<(long ViewId, double HostZ), IReadOnlyList<RawLineSegment>> PlanLineSets { get; } = new();
}
