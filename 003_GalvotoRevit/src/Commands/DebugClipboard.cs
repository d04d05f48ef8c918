namespace Galvoto.Revit.Commands;

/// <summary>
/// The debug reports' clipboard copy. Kept out of the commands' own methods: where WPF is absent
/// (Mono), only this call fails, inside the commands' existing try/catch around the copy.
/// </summary>
internal static class DebugClipboard
{
    public static void SetText(string text) => System.Windows.Clipboard.SetText(text);
}
