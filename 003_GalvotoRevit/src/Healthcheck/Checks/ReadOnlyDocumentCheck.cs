/*
 * Blocks the run when the open document is read-only and names the model in the message. It yields
 * nothing when no document exists or the document is writable.
 */
using System.Collections.Generic;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;

namespace Galvoto.Revit.Healthcheck.Checks;

/// <summary>
/// Blocks AutoTag / Auto IndexTag when the active document was opened read-only.
/// </summary>
public class ReadOnlyDocumentCheck : IHealthcheck
{
    public string Name => nameof(ReadOnlyDocumentCheck);

    public IEnumerable<HealthcheckIssue> Run(ActiveDocumentSnapshot documentSnapshot, ActiveViewSnapshot activeViewSnapshot)
    {
        if (!documentSnapshot.Exists)
            yield break;

        if (!documentSnapshot.IsReadOnly)
            yield break;

        // Falls back from file name to file path to a generic label, so a null name still gives a
        // readable message.
        var modelName = documentSnapshot.FileName ?? documentSnapshot.FilePath ?? "This model";
        yield return new HealthcheckIssue(
            CheckSeverity.Block,
            $"'{modelName}' is open as read-only. Galvoto can't place tags in it.",
            "Close the model and reopen it with write access. " +
            "For a workshared model, open a local copy of the central model.");
    }
}
