using System.Text.Json.Serialization;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Conduit.Join;

/// <summary>How to route the joining segment(s).</summary>
public enum JoinCase { InLine, LinesMeet, ParallelOffset, UTurn, Riser, Kink, SlopedSkew }

/// <summary>User-chosen routing for a kink.</summary>
public enum KinkRoute { ClimbWithTurn, ClimbThenTurn, FlatTurnThenKink, Split }

/// <summary>Which riser idiom to use.</summary>
public enum RiserRoute { SlopedPiece, FlatTurnThenRise }

/// <summary>Geometric classification of a span's bends.</summary>
public enum BendPlane { Flat, Vertical, Tilted }
