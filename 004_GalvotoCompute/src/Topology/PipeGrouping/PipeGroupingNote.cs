using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Topology.PipeGrouping;

// A readable explanation of a pipe's grouping outcome, with the reason in Reason.
public sealed record PipeGroupingNote(
    ElementKey ElementId,
    PipeGroupingOutcome Outcome,
    PipeGroupKind Kind,
    string Reason);
