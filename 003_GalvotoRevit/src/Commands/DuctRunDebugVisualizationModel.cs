using Autodesk.Revit.DB;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Topology;

namespace Galvoto.Revit.Commands;

public sealed record DuctRunDebugVisualizationRequest(Document Document, View View, DuctRunDebugScope Scope);

public sealed record DuctRunDebugVisualizationModel
{
    public DuctRunDebugScope Scope { get; init; }

    public IReadOnlyList<DuctRunDebugElementVisual> ElementVisuals { get; init; } = [];
}

public sealed record DuctRunDebugElementVisual
{
    public long ElementId { get; init; }

    public DuctTopologyRole Role { get; init; }

    public IReadOnlyList<string> RunIds { get; init; } = [];

    public int? PositionInRun { get; init; }

    public int? RunSegmentCount { get; init; }

    public DuctSourceKind SourceKind { get; init; }

    public string LabelText { get; init; } = string.Empty;

    public XYZ LabelPosition { get; init; } = XYZ.Zero;

    public string? ColorRunId { get; init; }
}
