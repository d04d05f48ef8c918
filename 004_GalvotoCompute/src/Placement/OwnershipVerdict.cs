using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement;

/// <summary>
/// The ownership evidence for one (host, tag box) pair: whether the box is
/// clear, the host's gap and claim, and the rival's claim and element id.
/// </summary>
internal readonly record struct OwnershipVerdict(
    bool IsClear,
    double HostGapMm,
    double HostClaimMm,
    double RivalClaimMm,
    ElementKey? RivalElementId);
