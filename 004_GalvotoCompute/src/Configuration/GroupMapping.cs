using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration
{
    /// <summary>
    /// Maps one Altium <c>ElementGroup</c> to its child <c>InstanceName</c>
    /// mappings, so a group can host many instance names
    /// (e.g. <c>HVAC-DUCT</c> → <c>DuctSegment</c>, <c>AccessoryElement</c>).
    /// </summary>
    /// <param name="ElementGroup">Tag <c>ElementGroup</c> value.</param>
    /// <param name="Instances">
    /// Per-instance entries; each carries one or more Revit family selectors.
    /// </param>
    public sealed record GroupMapping(
        [property: JsonPropertyName("elementGroup")]
        string ElementGroup,
        [property: JsonPropertyName("instances")]
        IReadOnlyList<InstanceMapping> Instances);
}
