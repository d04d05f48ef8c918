/*
 * Record carrying one progress report: phase, optional percentage and status text.
 */
namespace Galvoto.Revit.Host.Update;

public sealed record UpdateProgress(
    UpdatePhase Phase,
    int? PercentComplete,
    string? Message);
