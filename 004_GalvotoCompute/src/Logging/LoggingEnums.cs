/*
 * Log levels ordered Debug to Error then Off, and named phases from configuration load to view
 * drawing.
 */
namespace Galvoto.Compute.Logging;

public enum LogLevel { Debug, Info, Warn, Error, Off }

public enum PhaseKind
{
    ConfigLoad,
    HealthCheck,
    TagFamilyRepair,
    ElementExtraction,
    PipelineTransform,
    RetagDeleteTags,
    RuleEvaluation,
    PreExistingTagScan,
    Measurement,
    Placement,
    WriteBack,
    ReviewBuild,
    ViewDrawing
}
