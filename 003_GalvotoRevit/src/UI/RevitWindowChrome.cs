namespace Galvoto.Revit.UI;

/// <summary>How a Galvoto window sits over Revit (see <see cref="RevitDialogHelper.ApplyChrome"/>).</summary>
public enum RevitWindowChrome
{
    /// <summary>Modal over Revit, no taskbar entry, cannot be minimized.</summary>
    BlockingDialog,

    /// <summary>A panel that can be parked beside Revit, with a taskbar entry.</summary>
    ParkablePanel
}
