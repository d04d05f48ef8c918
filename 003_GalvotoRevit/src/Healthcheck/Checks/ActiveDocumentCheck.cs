/*
 * Reports one Block issue when no project document is open and yields nothing otherwise. Because
 * the runner stops at the first Block, this check ends the run when no project is open.
 */
using System.Collections.Generic;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Healthcheck.Checks;

public class ActiveDocumentCheck : IHealthcheck
{
    public string Name => nameof(ActiveDocumentCheck);

    public IEnumerable<HealthcheckIssue> Run(ActiveDocumentSnapshot documentSnapshot, ActiveViewSnapshot activeViewSnapshot)
    {
        if (!documentSnapshot.Exists)
            yield return new HealthcheckIssue(CheckSeverity.Block, "No Revit project is open.", "Open a project, then try again.");
    }
}
