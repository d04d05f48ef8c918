/*
 * One check finding: its severity, user-facing message and optional fix hint.
 */
namespace Galvoto.Revit.Healthcheck;

public record HealthcheckIssue(CheckSeverity Severity, string Message, string? FixHint = null);
