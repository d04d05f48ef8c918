using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// The width and height, in millimetres, of each reading note.
/// </summary>
/// <param name="WidthMm">Note width.</param>
/// <param name="HeightMm">Note height.</param>
public sealed record ReadingNoteSizeMm(double WidthMm, double HeightMm);

/// <summary>
/// A leader placement request for one run: its axes, origin, along-run span and members.
/// </summary>
/// <param name="AlongDirection">World-space unit direction of the run.</param>
/// <param name="SidewaysDirection">World-space unit direction perpendicular to the run.</param>
/// <param name="OriginMm">World-space origin shared by both axes.</param>
/// <param name="AlongStartMm">Along-run coordinate of the crossline's one bounding end.</param>
/// <param name="AlongEndMm">Along-run coordinate of the crossline's other bounding end.</param>
/// <param name="Members">The members of the run.</param>
/// <param name="ViewRightDirection">World-space direction pointing right in the view.</param>
public sealed record PipeLeaderRequest(
    Vector2D AlongDirection,
    Vector2D SidewaysDirection,
    Point2D OriginMm,
    double AlongStartMm,
    double AlongEndMm,
    IReadOnlyList<PipeLeaderMember> Members,
    Vector2D ViewRightDirection)
{
    /// <summary>
    /// The element ids this request's own output stands for. Empty (the default) means
    /// <see cref="OwnElementIds"/> falls back to the members' own ids.
    /// </summary>
    public IReadOnlyCollection<ElementKey> BundleElementIds { get; set; } = [];

    /// <summary>
    /// Reading-note size this request uses.
    /// </summary>
    public ReadingNoteSizeMm ReadingNoteSize { get; init; }

    /// <summary>
    /// Shared-row groups carried by this request.
    /// </summary>
    public IReadOnlyList<PipeLeaderSharedRow> SharedRows { get; set; } = [];

    /// <summary>
    /// The set of element ids this request's own output stands for: <see cref="BundleElementIds"/> when
    /// non-empty, otherwise the members' own ids.
    /// </summary>
    public System.Collections.Generic.HashSet<ElementKey> OwnElementIds() =>
        this.BundleElementIds.Count > 0
            ? [.. this.BundleElementIds]
            : [.. this.Members.Select(member => member.ElementId)];
}
