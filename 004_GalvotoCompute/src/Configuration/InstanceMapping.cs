using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration
{
    /// <summary>
    /// Per-instance mapping from an Altium tag <c>InstanceName</c> to one or
    /// more Revit element families. Allows a single tag type to span multiple
    /// Revit families (e.g. <c>WaterSupply</c> split across fire/chilled).
    /// </summary>
    /// <param name="InstanceName">Literal tag <c>InstanceName</c> (e.g. "SPRINKLER-WET").</param>
    /// <param name="ElementFamilySelectors">
    /// One or more <c>Family · Type</c> selectors.
    /// </param>
    /// <param name="PlacementConventions">Optional placement convention entries.</param>
    public sealed record InstanceMapping(
        [property: JsonPropertyName("instanceName")]
        string InstanceName,
        [property: JsonPropertyName("elementFamilySelectors")]
        IReadOnlyList<ElementFamilySelector> ElementFamilySelectors,
        [property: JsonPropertyName("placementConventions")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<PlacementConventionJson>? PlacementConventions = null);
}
