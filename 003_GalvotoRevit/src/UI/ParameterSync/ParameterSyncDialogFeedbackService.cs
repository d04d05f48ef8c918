/*
 * Forwards Parameter Sync dialog error reports to the shared error presenter.
 */
namespace Galvoto.Revit.UI.ParameterSync;

internal sealed class ParameterSyncDialogFeedbackService : IParameterSyncDialogFeedbackService
{
    public void ShowError(string title, string message)
    {
        // The presenter takes the message before the title, reversing this method's order.
        UserErrorPresenter.ShowError(message, title);
    }
}
