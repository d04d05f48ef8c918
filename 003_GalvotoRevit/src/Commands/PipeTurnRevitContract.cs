/*
 * Immutable records hold pipe-turn geometry and connection data in millimetres, with nullable
 * fields for values that may be absent and an optional ReadIssue text.
 */
namespace Galvoto.Revit.Commands;

/// <summary>
/// Each reference names another connector by owner id and connector id.
/// </summary>
internal sealed record PipeTurnConnector(
    int Id,
    string? ConnectorType,
    bool? IsConnected,
    PipeTurnPoint3? OriginModelMm,
    PipeTurnVector3? AxisModel,
    IReadOnlyList<PipeTurnConnection> References,
    string? ReadIssue);

internal sealed record PipeTurnConnection(long OwnerId, int ConnectorId, string? Category, string? ConnectorType);

internal sealed record PipeTurnPipe(long Id, bool VisibleInView, string? CurveKind, PipeTurnPoint3? StartModelMm, PipeTurnPoint3? EndModelMm, double? DiameterMm, string? ReadIssue);

/// <summary>
/// Only the center distance is required; box gap and elevation difference may be null.
/// </summary>
internal sealed record PipeTurnNeighbor(long FirstFittingId, long SecondFittingId, double CenterDistanceMm, double? BoxGapMm, double? ElevationDifferenceMm);
internal sealed record PipeTurnPoint2(double X, double Y);
