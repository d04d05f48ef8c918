using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// The geometry of one pipe leader: a polyline that runs from the pipe's attach point,
/// through an optional elbow, to the tag's near edge.
/// </summary>
public sealed record PipeLeader(
    ElementKey ElementId,
    Point2D AttachPoint,
    Point2D? ElbowPoint,
    Point2D TagNearEdgePoint,
    PipeLeaderBox TagBox)
{
    /// <summary>
    /// Further tag boxes stacked along the same draw segment as this leader. Empty when
    /// there are none.
    /// </summary>
    public IReadOnlyList<PipeLeaderBox> StackedTagBoxes { get; set; } = System.Array.Empty<PipeLeaderBox>();

    /// <summary>
    /// Where the leader's draw ends when it is extended past the tag's near edge;
    /// <see langword="null"/> when it ends at <see cref="TagNearEdgePoint"/>. Settable, so it
    /// can be filled in after the leader itself is computed.
    /// </summary>
    public Point2D? TagJoinPoint { get; set; }

    /// <summary>
    /// The end of the drawn leader: <see cref="TagJoinPoint"/> when set, otherwise
    /// <see cref="TagNearEdgePoint"/>.
    /// </summary>
    public Point2D DrawnEndPoint =>
        TagJoinPoint.HasValue
            ? TagJoinPoint.Value
            : TagNearEdgePoint;

    /// <summary>
    /// The elements whose tags are stacked along this leader's draw segment. Empty when
    /// there are none.
    /// </summary>
    public IReadOnlyList<ElementKey> StackedTagElementIds { get; set; } = System.Array.Empty<ElementKey>();
}
