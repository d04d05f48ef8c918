/*
 * Holds two replaceable integer arrays, CellStarts and CellPolygons, each initially empty.
 */
namespace Galvoto.Compute.Placement.Secondary
{
    internal sealed class SecondarySearchBuffers
    {
        internal int[] CellStarts { get; set; } = Array.Empty<int>();
        internal int[] CellPolygons { get; set; } = Array.Empty<int>();
    }
}
