using System.Collections.Generic;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Pipeline.PipeLeaders
{
    /// <summary>What a comb drawing's ownership entity names: its view, its comb and the hosts it serves.</summary>
    internal sealed record PipeCombDrawingOwnership(long ViewId, string CombId, IReadOnlyList<ElementKey> HostElementIds);
}
