using System.Collections.Generic;

namespace Galvoto.Revit.Pipeline;

/// <summary>A deterministic group of view-space marker primitives around one endpoint head.</summary>
internal sealed record MarkerEndpointCluster2D(
    IReadOnlyList<MarkerPoint2D> ConvexHull,
    int KeptPrimitiveCount,
    int KeptSegmentCount);

/// <summary>Hulls plus the exact primitives rejected by the marker topology rules.</summary>
internal sealed record MarkerEndpointClusteringResult(
    IReadOnlyList<MarkerEndpointCluster2D> Clusters,
    int RejectedPrimitiveCount,
    int RejectedSegmentCount,
    IReadOnlyList<MarkerExportPrimitive2D> RejectedPrimitives);
