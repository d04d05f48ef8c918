using System.Text.Json.Serialization;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Conduit.Join;

/// <summary>User-chosen routing for a kink.</summary>
public enum KinkRoute { ClimbWithTurn, ClimbThenTurn, FlatTurnThenKink, Split }

/// <summary>Which riser idiom to use.</summary>
public enum RiserRoute { SlopedPiece, FlatTurnThenRise }

/// <summary>Geometric classification of a span's bends.</summary>
public enum BendPlane { Flat, Vertical, Tilted }
