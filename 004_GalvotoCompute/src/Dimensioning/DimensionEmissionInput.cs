using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Dimensioning;

/// <summary>The input to dimension emission: the model, the selected ducts, the grids in the view and the view frame.</summary>
public sealed record DimensionEmissionInput(
    PipelineModel Model,
    IReadOnlySet<ElementKey> SelectedDuctIds,
    IReadOnlyList<DimensionGrid> Grids,
    Placement.ViewCoordinateFrame ViewFrame,
    double ReachPastEndMm = 0);
