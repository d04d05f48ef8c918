/*
 * Holds one obstacle record: an element id, text for its spatial kind, element type, category and
 * description, and a rectangle bounds, all non-null by default.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Commands
{
    internal sealed class CongestionPlaygroundObstacle
    {
        public long ElementId { get; set; }

        public string SpatialKind { get; set; } = string.Empty;

        public string ElementType { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public CongestionPlaygroundRect Bounds { get; set; } = new CongestionPlaygroundRect();
    }
}
