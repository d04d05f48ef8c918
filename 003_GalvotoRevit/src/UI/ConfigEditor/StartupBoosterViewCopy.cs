using Galvoto.Revit.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// Plain strings for the Startup Booster shell's "nothing to map" branch.
/// </summary>
internal static class StartupBoosterViewCopy
{
    /// <summary>
    /// Banner shown when the current view has nothing to map for the given domain.
    /// </summary>
    public static string? EmptyViewBanner(TagMappingPresetDomain domain)
    {
        // Every domain other than Piping gets the duct and terminal wording, so a new domain would
        // show duct text here.
        return domain == TagMappingPresetDomain.Piping
            ? "The current view has nothing to map for piping. Open a sheet or view that has pipes or accessories, then generate again."
            : "The current view has no ducts or terminals to map. Open a sheet or view that has them, then generate again.";
    }

    /// <summary>
    /// Status line for the same case.
    /// </summary>
    public static string? EmptyViewStatus(TagMappingPresetDomain domain)
    {
        // Uses the same Piping-or-else split as EmptyViewBanner, and also tells the user the draft
        // was left as it was.
        return domain == TagMappingPresetDomain.Piping
            ? "Nothing in this view to map for piping. The current draft was not changed."
            : "No ducts or terminals in the current view. The current draft was not changed.";
    }
}
