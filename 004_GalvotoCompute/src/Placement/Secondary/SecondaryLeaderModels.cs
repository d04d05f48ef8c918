using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Resolved straight or one-knee custom leader rung for one included secondary tag.
/// </summary>
public sealed record SecondaryCustomLeaderRoute
{
    /// <summary>
    /// Straight or one-knee custom leader rung for one included secondary tag.
    /// </summary>
    /// <param name="ExitSide">Tag side used by the leader.</param>
    /// <param name="StartPoint">Leader start point on the selected tag side.</param>
    /// <param name="ElbowPoint">Optional leader elbow point.</param>
    /// <param name="EndPoint">Host-reference leader end point.</param>
    public SecondaryCustomLeaderRoute(
        SecondaryLeaderExitSide ExitSide,
        Point2D StartPoint,
        Point2D? ElbowPoint,
        Point2D EndPoint)
    {
        // Points are stored as given, with no check that the elbow lies between start and end. A
        // null elbow makes the route straight. IsStraight, PolylinePoints and TotalLengthMm are
        // recomputed on each read, so init changes stay consistent. For example, start (0,0),
        // elbow (3,0) and end (3,4) give 3 + 4 = 7 mm, while the straight rung would be 5 mm.
        this.ExitSide = ExitSide;
        this.StartPoint = StartPoint;
        this.ElbowPoint = ElbowPoint;
        this.EndPoint = EndPoint;
    }

    /// <summary>
    /// Tag side used by the leader.
    /// </summary>
    public SecondaryLeaderExitSide ExitSide { get; init; }

    /// <summary>
    /// Leader start point on the selected tag side.
    /// </summary>
    public Point2D StartPoint { get; init; }

    /// <summary>
    /// Optional leader elbow point.
    /// </summary>
    public Point2D? ElbowPoint { get; init; }

    /// <summary>
    /// Host-reference leader end point.
    /// </summary>
    public Point2D EndPoint { get; init; }

    /// <summary>
    /// True when the route has no elbow and is geometrically a straight rung from tag side to
    /// host reference without knee.
    /// </summary>
    public bool IsStraight => ElbowPoint is null;

    /// <summary>
    /// Ordered polyline from tag side through the optional elbow to the host reference.
    /// </summary>
    public IReadOnlyList<Point2D> PolylinePoints => ElbowPoint is { } elbowPoint
        ? [StartPoint, elbowPoint, EndPoint]
        : [StartPoint, EndPoint];

    /// <summary>
    /// Total route length in millimetres.
    /// </summary>
    public double TotalLengthMm => ElbowPoint is { } elbowPoint
        ? (elbowPoint - StartPoint).Length + (EndPoint - elbowPoint).Length
        : (EndPoint - StartPoint).Length;

    /// <summary>
    /// Deconstructs the route into its exit side and points.
    /// </summary>
    public void Deconstruct(
        out SecondaryLeaderExitSide ExitSide,
        out Point2D StartPoint,
        out Point2D? ElbowPoint,
        out Point2D EndPoint)
    {
        // Outputs follow the constructor's parameter order, so positional deconstruction lines up
        // with construction.
        ExitSide = this.ExitSide;
        StartPoint = this.StartPoint;
        ElbowPoint = this.ElbowPoint;
        EndPoint = this.EndPoint;
    }
}

/// <summary>
/// Host-grouped secondary tag candidates represented by one owner leader.
/// </summary>
public sealed record SecondaryLeaderOwner
{
    /// <summary>
    /// Binds a selected owner candidate id to its reserved host-grouped candidate ids.
    /// </summary>
    /// <param name="ownerCandidateId">Selected owner's candidate id.</param>
    /// <param name="groupCandidateIds">Candidate ids (owner included) sharing one host group.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="ownerCandidateId"/> or <paramref name="groupCandidateIds"/> is null.</exception>
    public SecondaryLeaderOwner(string ownerCandidateId, IReadOnlyList<string> groupCandidateIds)
    {
        // Both null checks run before anything is assigned, so ToArray below never sees a null
        // list.
        Guard.ThrowIfNull(ownerCandidateId);
        Guard.ThrowIfNull(groupCandidateIds);
        OwnerCandidateId = ownerCandidateId;
        // The caller's list is copied into a new array, so later changes to it do not alter the
        // group. Empty lists, duplicate ids and a group that omits the owner are kept as given.
        // Because ReadOnlyCollection does not override Equals, record equality compares this
        // property by reference, so two owners built from the same ids are not equal.
        GroupCandidateIds = new System.Collections.ObjectModel.ReadOnlyCollection<string>(groupCandidateIds.ToArray());
    }

    /// <summary>
    /// Selected owner's candidate id.
    /// </summary>
    public string OwnerCandidateId { get; }

    /// <summary>
    /// Candidate ids (owner included) sharing one host group.
    /// </summary>
    public IReadOnlyList<string> GroupCandidateIds { get; }
}

/// <summary>
/// Marker showing which preceding included tag leader a candidate tag crosses.
/// </summary>
public sealed record SecondaryLeaderIntersectionMark
{
    /// <summary>
    /// Binds an intersection diagnostic marker for the current secondary placement result.
    /// </summary>
    /// <param name="IntersectedTagCandidateId">Candidate id of the tag whose leader was crossed.</param>
    /// <param name="IntersectedTagElementId">Authored element id of the crossed tag, when authoring identified it.</param>
    /// <param name="IntersectedElementId">Authored host element id of the crossed tag, when authoring identified it.</param>
    public SecondaryLeaderIntersectionMark(
        string IntersectedTagCandidateId,
        ElementKey? IntersectedTagElementId,
        ElementKey? IntersectedElementId)
    {
        // Either element id may be null when authoring did not identify the crossed tag or its
        // host.
        this.IntersectedTagCandidateId = IntersectedTagCandidateId;
        this.IntersectedTagElementId = IntersectedTagElementId;
        this.IntersectedElementId = IntersectedElementId;
    }

    /// <summary>
    /// Candidate id of the tag whose leader was crossed.
    /// </summary>
    public string IntersectedTagCandidateId { get; init; }

    /// <summary>
    /// Authored element id of the crossed tag, when authoring identified it.
    /// </summary>
    public ElementKey? IntersectedTagElementId { get; init; }

    /// <summary>
    /// Authored host element id of the crossed tag, when authoring identified it.
    /// </summary>
    public ElementKey? IntersectedElementId { get; init; }

    /// <summary>
    /// Deconstructs the marker into its candidate and element ids.
    /// </summary>
    public void Deconstruct(
        out string IntersectedTagCandidateId,
        out ElementKey? IntersectedTagElementId,
        out ElementKey? IntersectedElementId)
    {
        // Outputs follow the constructor's parameter order, so positional deconstruction lines up
        // with construction.
        IntersectedTagCandidateId = this.IntersectedTagCandidateId;
        IntersectedTagElementId = this.IntersectedTagElementId;
        IntersectedElementId = this.IntersectedElementId;
    }
}
