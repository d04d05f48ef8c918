using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Topology.PipeGrouping;

// One run of co-aligned pipes.
//
// AllMembers is the flat list of all pipes in the group; Stretches splits the run into its consecutive parts.
public sealed record PipeGroup(
    int GroupId,
    PipeGroupKind Kind,
    Vector2D AlongDirection,
    Vector2D SidewaysDirection,
    Point2D OriginMm,
    IReadOnlyList<PipeGroupMember> AllMembers,
    IReadOnlyList<PipeStretch> Stretches);
