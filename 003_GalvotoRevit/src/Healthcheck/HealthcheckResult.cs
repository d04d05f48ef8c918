/*
 * Collects issues in the order the checks add them and derives the proceed, block and warning
 * views from their severities.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Healthcheck;

public class HealthcheckResult
{
    private readonly List<HealthcheckIssue> _issues = [];

    public IReadOnlyList<HealthcheckIssue> Issues => _issues;

    /// <summary>
    /// True for an empty list, so a run with no issues proceeds.
    /// </summary>
    public bool CanProceed => _issues.All(i => i.Severity != CheckSeverity.Block);

    public IEnumerable<HealthcheckIssue> Blocks => _issues.Where(i => i.Severity == CheckSeverity.Block);
    public IEnumerable<HealthcheckIssue> Warnings => _issues.Where(i => i.Severity == CheckSeverity.Warn);

    internal void AddIssue(HealthcheckIssue issue) => _issues.Add(issue);
}
