namespace Galvoto.Compute.Emz;

/// <summary>
/// Elbow offsets for each docking side of a leader join.
/// </summary>
/// <param name="Left">Elbow offset for a left-docked middle-height join.</param>
/// <param name="Right">Elbow offset for a right-docked middle-height join.</param>
/// <param name="Top">Elbow offset for a top-docked center join.</param>
/// <param name="Bottom">Elbow offset for a bottom-docked center join.</param>
public sealed record EmzLeaderJoinOffsets(
    EmzPoint Left,
    EmzPoint Right,
    EmzPoint Top,
    EmzPoint Bottom);

/// <summary>
/// Tag center, angle, and optional leader selected during first placement.
/// </summary>
/// <param name="Center">Tag center in EMZ mm coordinates.</param>
/// <param name="AngleRad">Unnormalized tag angle in EMZ radians.</param>
/// <param name="HasLeader">True when the tag keeps a leader.</param>
/// <param name="LeaderTouch">Leader touch point when a leader remains.</param>
/// <param name="LeaderElbow">Leader elbow point when a leader remains.</param>
public sealed record EmzInitialTagPlacement(
    EmzPoint Center,
    double AngleRad,
    bool HasLeader,
    EmzPoint? LeaderTouch,
    EmzPoint? LeaderElbow);
