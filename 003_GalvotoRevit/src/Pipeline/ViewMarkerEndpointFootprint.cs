using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Pipeline;

/// <summary>Persisted endpoint footprint of one detail-item marker, in millimetres.</summary>
public sealed record ViewMarkerEndpointFootprint(
    IReadOnlyList<RawPoint> ConvexHullPolygonMm,
    RawBoundingBox BoundingBoxMm,
    int KeptPrimitiveCount,
    int KeptSegmentCount,
    IReadOnlyList<RawLineSegment> StubLinesMm);

/// <summary>Persisted footprint for every measurable endpoint cluster of one marker.</summary>
public sealed record ViewMarkerHeadFootprint(
    ElementId MarkerElementId,
    IReadOnlyList<ViewMarkerEndpointFootprint> EndpointFootprints,
    int RejectedPrimitiveCount,
    int RejectedSegmentCount);

/// <summary>Measurement state per marker and batch.</summary>
public sealed record ViewMarkerHeadFootprintBatch(
    IReadOnlyDictionary<ElementId, ViewMarkerHeadFootprint> Footprints,
    int RequestedMarkerCount,
    int MatchedMarkerCount,
    int MeasuredMarkerCount,
    int EndpointFootprintCount,
    System.TimeSpan Elapsed);
