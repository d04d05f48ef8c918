/*
 * Declares how the active view's MEP data becomes pipeline input: a full build from settings and a
 * selection (one overload also returns the obstacle area it resolved), mapping-free duct and pipe
 * run reads that may be limited to element ids or one link instance, and a debug read of visible
 * pipe runs.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Pipeline;

/// <summary>Reads the active view's MEP elements and view context into the pipeline's raw data.</summary>
public interface IRevitDataBuilder
{
    RawBuildResult Build(
        RuntimeGalvotoSettings config,
        ICollection<ElementId>? selectedElementIds = null,
        ObstacleReadArea? obstacleArea = null);

    RawBuildResult Build(
        RuntimeGalvotoSettings config,
        ElementSelection selection,
        ObstacleReadArea? obstacleArea,
        out ObstacleReadArea resolvedObstacleArea);

    RawPipelineData BuildMappingFreeDuctRunData(
        ICollection<ElementId>? scope = null,
        long? linkInstanceId = null,
        bool censusNames = true);

    RawPipelineData BuildMappingFreePipeRunData(ICollection<ElementId>? scope = null, long? linkInstanceId = null);

    RawPipelineData BuildVisiblePipeRunDebugData();
}
