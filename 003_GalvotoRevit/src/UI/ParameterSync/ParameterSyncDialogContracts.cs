namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>The Parameter Sync window's view model, as registered in the container.</summary>
public interface IParameterSyncDialogViewModel
{
}

/// <summary>Shows the dialog's errors to the user.</summary>
public interface IParameterSyncDialogFeedbackService
{
    void ShowError(string title, string message);
}

/// <summary>The mark beside a section: nothing, a notice, a success or a running job.</summary>
public enum ParameterSyncSectionIndicatorState
{
    None,
    Info,
    Success,
    Clock,
}
