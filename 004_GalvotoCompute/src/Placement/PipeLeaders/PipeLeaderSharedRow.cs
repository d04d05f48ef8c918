namespace Galvoto.Compute.Placement.PipeLeaders;
/// <summary>One shared row: the row index plus its stacked tag.</summary>
public sealed record PipeLeaderSharedRow(
    int RowIndex,
    PipeLeaderStackedTag Tag);
/// <summary>
/// One shared-row candidate: the row index plus the row's block box.
/// </summary>
public sealed record PipeLeaderSharedRowBox(
    int RowIndex,
    PipeLeaderBox Box);
