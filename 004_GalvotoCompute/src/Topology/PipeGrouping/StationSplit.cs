using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Topology.PipeGrouping;

/// <summary>
///     The station window in which a horizontal pipe was split off alone, with its nearer neighbour there,
///     the sideways gaps of that window, and the index of the gap between the pipe and that neighbour.
/// </summary>
internal sealed record StationSplit(
    double StartMm,
    double EndMm,
    PipeGroupMember Neighbour,
    IReadOnlyList<double> Gaps,
    int GapIndex);
