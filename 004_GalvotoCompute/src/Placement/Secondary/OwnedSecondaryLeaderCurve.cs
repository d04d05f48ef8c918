namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// A leader curve in the active detail view that is paired with <see cref="SecondaryLeaderOwnershipMetadata"/> for safe host-scoped cleanup.
/// </summary>
/// <param name="CurveElementId">Curve element identifier (positive for a concrete leader run).</param>
/// <param name="Ownership">Host and view markers stored on the curve. <see langword="null" /> means no ownership.</param>
public sealed record OwnedSecondaryLeaderCurve(long CurveElementId, SecondaryLeaderOwnershipMetadata? Ownership);
