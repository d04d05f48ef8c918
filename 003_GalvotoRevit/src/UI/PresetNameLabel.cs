/*
 * Trims a preset name and shortens anything over 32 characters to 31 plus an ellipsis.
 */
namespace Galvoto.Revit.UI;

internal static class PresetNameLabel
{
    public const int MaxNameLength = 32;

    public static string Fit(string name)
    {
        var trimmed = name.Trim();
        return trimmed.Length > MaxNameLength
            ? trimmed[..(MaxNameLength - 1)].TrimEnd() + "…"
            : trimmed;
    }
}
