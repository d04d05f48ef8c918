using Galvoto.Compute.Logging;
using Galvoto.Revit.UI;

namespace Galvoto.Revit.Infrastructure;

/// <summary>
/// Runs UI callbacks so that an exception never escapes into the dispatcher (a throw there takes
/// Revit down): it is written to the trail and shown to the user, or handed to the caller's
/// reporter instead of a dialog.
/// </summary>
public static class SafeCallback
{
    public static bool Run(string operation, Action action) => Run(operation, action, null);

    public static bool Run(string operation, Action action, Action<string>? reportMessage)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Report(operation, ex, reportMessage);
            return false;
        }
    }

    public static async Task RunAsync(string operation, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Report(operation, ex, null);
        }
    }

    public static void FireAndForget(string operation, Func<Task> action) => FireAndForget(operation, action, null);

    public static void FireAndForget(string operation, Func<Task> action, Action<string>? reportMessage)
    {
        _ = RunReportingAsync(operation, action, reportMessage);
    }

    /// <summary>Logs the failure without showing anything (for paint and input handlers).</summary>
    public static void ContainWithoutDialog(string handler, Exception exception)
    {
        try
        {
            Trail.Fail(handler, exception);
        }
        catch
        {
        }
    }

    private static async Task RunReportingAsync(string operation, Func<Task> action, Action<string>? reportMessage)
    {
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Report(operation, ex, reportMessage);
        }
    }

    private static void Report(string operation, Exception exception, Action<string>? reportMessage)
    {
        ContainWithoutDialog(operation, exception);
        var message = $"Something went wrong ({operation}): {exception.Message}";
        if (reportMessage is not null)
        {
            try
            {
                reportMessage(message);
                return;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ContainWithoutDialog(operation, ex);
            }
        }

        UserErrorPresenter.ShowError(message, "Galvoto");
    }
}
