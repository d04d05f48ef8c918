using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// One pipe element that a connected leader line crosses.
/// </summary>
public sealed record PipeLeaderCrossing(ElementKey ElementId);
