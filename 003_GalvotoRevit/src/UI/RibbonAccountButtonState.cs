/*
 * Sets the caption of the Account button on the Revit ribbon's Galvoto tab to match the sign-in
 * state of the given session manager. Refresh works out the caption, then walks every panel's
 * items, descending into row panels through Find, and relabels each item whose Id is Account.
 * Failures are passed to Trail.Fail and not rethrown.
 */
using Galvoto.Client.Auth;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.UI;

/// <summary>
/// The ribbon's Account button shows who is signed in, or "Sign in".
/// </summary>
internal static class RibbonAccountButtonState
{
    private const string AccountButtonId = "Account";

    public static void Refresh(IAuthSessionManager sessionManager)
    {
        if (sessionManager is null) throw new ArgumentNullException(nameof(sessionManager));

        try
        {
            var email = sessionManager.IsAuthenticated ? sessionManager.Current?.User?.Email : null;
            // Signed out gives Sign in, and signed in without an email gives Account. Otherwise
            // the caption is the name AccountDisplay.NameFromEmail derives from the email.
            var text = !sessionManager.IsAuthenticated
                ? "Sign in"
                : string.IsNullOrWhiteSpace(email) ? "Account" : AccountDisplay.NameFromEmail(email);

            var tab = Autodesk.Windows.ComponentManager.Ribbon?.Tabs.FirstOrDefault(t => t.Id == "Galvoto");
            // When the ribbon or the tab is missing, Find receives null and nothing changes.
            // Panels without a source give null item collections, which OfType drops.
            foreach (var item in Find(tab?.Panels.Select(panel => panel.Source?.Items).OfType<Autodesk.Windows.RibbonItemCollection>().SelectMany(items => items)))
                item.Text = text;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trail.Fail("Ribbon.Account", ex);
        }
    }

    /// <summary>
    /// Yields matches recursively in item order. An item that is itself a row panel with the
    /// Account id is both yielded and searched.
    /// </summary>
    private static IEnumerable<Autodesk.Windows.RibbonItem> Find(IEnumerable<Autodesk.Windows.RibbonItem>? items)
    {
        foreach (var item in items ?? [])
        {
            if (item.Id == AccountButtonId) yield return item;
            if (item is Autodesk.Windows.RibbonRowPanel row)
                foreach (var nested in Find(row.Items)) yield return nested;
        }
    }
}
