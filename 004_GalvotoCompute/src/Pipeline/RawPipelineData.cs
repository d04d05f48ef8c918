/*
 * Bundles the extracted input behind a build's tagging data. It holds a view context, per-category
 * lists of duct, pipe, terminal, equipment and flex-duct elements, and the optional
 * topology-bridge and generic-model lists.
 */
namespace Galvoto.Compute.Pipeline;

public sealed class RawPipelineData
{
    /// <summary>
    /// Init-only, unlike the lists, which can all be reassigned after construction.
    /// </summary>
    public required RawViewContext ViewContext { get; init; }
    public required IReadOnlyList<RawDuctSegment> DuctSegments { get; set; }
    public required IReadOnlyList<RawAirTerminal> AirTerminals { get; set; }
    public required IReadOnlyList<RawMechanicalEquipment> MechanicalEquipment { get; set; }
    public required IReadOnlyList<RawDuctFitting> DuctFittings { get; set; }
    public required IReadOnlyList<RawDuctAccessory> DuctAccessories { get; set; }
    public required IReadOnlyList<RawPipeSegment> PipeSegments { get; set; }
    public required IReadOnlyList<RawPipeFitting> PipeFittings { get; set; }
    public required IReadOnlyList<RawPipeAccessory> PipeAccessories { get; set; }
    public required IReadOnlyList<RawFlexDuct> FlexDucts { get; set; }

    /// <summary>
    /// The five bridge lists and GenericModels default to empty arrays, so an initializer may skip
    /// them. The nine lists above are required and must be given.
    /// </summary>
    public IReadOnlyList<RawDuctFitting> DuctTopologyBridgeFittings { get; set; } = Array.Empty<RawDuctFitting>();
    public IReadOnlyList<RawDuctAccessory> DuctTopologyBridgeAccessories { get; set; } = Array.Empty<RawDuctAccessory>();
    public IReadOnlyList<RawPipeFitting> PipeTopologyBridgeFittings { get; set; } = Array.Empty<RawPipeFitting>();
    public IReadOnlyList<RawPipeAccessory> PipeTopologyBridgeAccessories { get; set; } = Array.Empty<RawPipeAccessory>();
    public IReadOnlyList<RawMechanicalEquipment> PipeTopologyBridgeEquipment { get; set; }
        = Array.Empty<RawMechanicalEquipment>();

    /// <summary>Generic Model 3D instances pulled by the extractor.</summary>
    public IReadOnlyList<RawGenericModel> GenericModels { get; set; } = Array.Empty<RawGenericModel>();
}
