namespace Galvoto.Compute.Topology.PipeGrouping;

// Aggregate output of one grouping pass: the groups plus notes for the pipes.
//
// Notes is settable so it can be filled in after the result is constructed; it starts empty.
public sealed record PipeGroupingResult(IReadOnlyList<PipeGroup> Groups)
{
    /// <summary>
    /// Change notes by assigning a new list; IReadOnlyList exposes no Add.
    /// </summary>
    public IReadOnlyList<PipeGroupingNote> Notes { get; set; } = [];
}
