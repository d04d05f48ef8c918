/*
 * Warns when the open document is a cloud model whose sync state reads as false. A missing
 * document or a non-cloud model produces no issue.
 */
using System.Collections.Generic;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Healthcheck.Checks;

public class CloudModelAccessCheck : IHealthcheck
{
    public string Name => nameof(CloudModelAccessCheck);

    public IEnumerable<HealthcheckIssue> Run(ActiveDocumentSnapshot documentSnapshot, ActiveViewSnapshot activeViewSnapshot)
    {
        if (!documentSnapshot.Exists)
            yield break;

        if (!documentSnapshot.IsCloudModel)
            yield break; // Not a cloud model, skip

        // Only an explicit false warns, so if this property is a nullable bool, an unknown sync
        // state passes without an issue.
        if (documentSnapshot.IsCloudSynced == false)
        {
            yield return new HealthcheckIssue(
                CheckSeverity.Warn,
                "Cloud model may be disconnected or unsynced. Check its connection.",
                "Ensure you are logged into Autodesk Construction Cloud and the model is synced.");
        }
    }
}
