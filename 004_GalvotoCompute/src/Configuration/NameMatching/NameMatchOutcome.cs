/*
 * Possible results of matching by name, from bound to no match.
 */
namespace Galvoto.Compute.Configuration.NameMatching;

public enum NameMatchOutcome { Bound, BoundWithFlag, Superseded, Escalate, NoMatch }
