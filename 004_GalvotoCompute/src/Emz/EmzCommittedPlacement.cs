/*
 * One site's committed placement: centre, angle in radians, optional leader points and exit side,
 * and PlacedBy.
 */
namespace Galvoto.Compute.Emz;

public sealed record EmzCommittedPlacement(
    string SiteId,
    EmzPoint Center,
    double AngleRad,
    bool HasLeader,
    EmzPoint? LeaderTouch,
    EmzPoint? LeaderElbow,
    EmzLeaderExitSide? LeaderExitSide,
    EmzPlacedBy PlacedBy);
