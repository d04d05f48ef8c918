/*
 * Warns when a workshared, non-cloud document with a known central path is not a local copy, which
 * means it was opened directly as the central model. Each earlier guard ends the check with no
 * issue, so at most one warning comes out.
 */
using System.Collections.Generic;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Healthcheck.Checks;

public class LocalFileValidationCheck : IHealthcheck
{
    public string Name => nameof(LocalFileValidationCheck);

    public IEnumerable<HealthcheckIssue> Run(ActiveDocumentSnapshot documentSnapshot, ActiveViewSnapshot activeViewSnapshot)
    {
        if (!documentSnapshot.Exists)
            yield break;

        // A file that isn't workshared has no central model, so it is never warned here.
        if (!documentSnapshot.IsWorkshared)
            yield break;

        if (documentSnapshot.IsCloudModel)
            yield break; // Cloud models are handled by CloudModelAccessCheck

        if (!documentSnapshot.HasCentralModelPath)
            yield break; // Can't validate if path is missing

        if (!documentSnapshot.IsLocalFile)
        {
            yield return new HealthcheckIssue(
                CheckSeverity.Warn,
                "Model opened from central. Use a local copy next time.",
                "Working directly on central can cause permission conflicts. Consider reopening with 'Create New Local'.");
        }
    }
}
