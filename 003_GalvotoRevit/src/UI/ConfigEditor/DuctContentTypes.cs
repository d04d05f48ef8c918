namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>Content type names the element setup orders first.</summary>
internal static class DuctContentTypes
{
    public const string StraightDuct = "StraightDuct";
}
