namespace Galvoto.Revit;

public static class GalvotoApplication
{
    /// <summary>Title of the pack's own dialogs.</summary>
    public const string CommandTitle = "Galvoto";

    /// <summary>
    /// Build sets this. BeforeUnload clears it only if it still holds the same provider, so it is
    /// null before load and after unload.
    /// </summary>
    public static IServiceProvider? Services { get; internal set; }

    /// <summary>
    /// Returns the published service provider, or throws when the pack has
    /// not been loaded.
    /// </summary>
    public static IServiceProvider EnsureServices()
    {
        return Services ?? throw new InvalidOperationException("GalvotoApplication.Services is not initialized. The Command Pack has not been loaded by the Host.");
    }
}
