using Autodesk.Revit.DB;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Healthcheck.Checks;

/// <summary>
/// BlockCheckout requires an open workshared model whose worksharing BINDING is intact.
/// Transmitted copies and models opened without a readable central-model link cannot be checked
/// out safely. This check surfaces that distinct actionable cause inside the health check instead
/// of letting it masquerade as a missing-precheckout failure.
/// </summary>
public sealed class WorksharingBindingCheck : IHealthcheck
{
    public string Name => "WorksharingBindingCheck";

    public IEnumerable<HealthcheckIssue> Run(ActiveDocumentSnapshot documentSnapshot, ActiveViewSnapshot activeViewSnapshot)
    {
        // A missing or non-workshared document has no worksets to check out, so it yields no
        // issue.
        if (!documentSnapshot.Exists || !documentSnapshot.IsWorkshared)
        {
            yield break;
        }

        // An intentional detached copy, or a model still linked to its central model: not a block.
        if ((documentSnapshot.IsDetached && !documentSnapshot.IsTransmitted)
            || (!documentSnapshot.IsTransmitted && documentSnapshot.HasCentralModelPath))
        {
            yield break;
        }

        if (documentSnapshot.IsTransmitted)
        {
            yield return new HealthcheckIssue(
                CheckSeverity.Block,
                "This workshared model is a transmitted copy with no link to its central model, so Galvoto can't safely check out family worksets.",
                "If this is the team model, close it and reopen the original central/Autodesk Docs model, then create a local copy. If this is an intentional independent copy, choose Revit's 'Save this model as a central model in its current location', then try again.");
            yield break;
        }

        // Reached only for a model that is not transmitted, not detached and has no central model
        // path. At most one issue is ever yielded per run.
        yield return new HealthcheckIssue(
            CheckSeverity.Block,
            "Revit opened this workshared model without a link to its central model, so Galvoto can't safely check out family worksets.",
            "If this is the team model, close it and reopen the original central/Autodesk Docs model, then create a local copy. If this is an intentional independent copy, choose Revit's 'Save this model as a central model in its current location', then try again.");
    }
}
