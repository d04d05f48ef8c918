/*
 * Enumerations describing conduit runs: their class, turn plane, chain step kinds and network node
 * kinds.
 */
namespace Galvoto.Compute.Conduit.DebugSurvey;

public enum RunClass { Flat, FlatTurning, ElevationChange, ElevationChangeWithTurn }

public enum TurnPlane { None, Horizontal, Vertical, Oblique }

public enum ChainStepKind { Straight, Bend, Coupling, DirectJoint }

public enum NetworkNodeKind { Conduit, Fitting }
