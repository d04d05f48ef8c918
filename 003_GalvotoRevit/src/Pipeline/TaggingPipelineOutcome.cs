/*
 * Bundles a Revit command result, failure flag, optional user message and optional completed run.
 */
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Pipeline;

internal sealed record TaggingPipelineOutcome(
    Result CommandResult,
    bool IsFailure,
    string? UserMessage,
    CompletedTaggingRun? CompletedRun);
