// Stand-in for Revit's API (RevitAPIUI): task dialogs. No window: the dialog prints its text to stdout and
// returns its default button, or the answer the Revit stand-in was told to give (stubs/Revit "answer").
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
    Ok = 1,
    Yes = 2,
    No = 4,
    Cancel = 8,
    Retry = 16,
    Close = 32,
}

public enum TaskDialogResult
{
    None = 0,
    Ok = 1,
    Cancel = 2,
    Retry = 4,
    Yes = 6,
    No = 7,
    Close = 8,
    CommandLink1 = 1001,
    CommandLink2 = 1002,
    CommandLink3 = 1003,
}

public enum TaskDialogCommandLinkId
{
    CommandLink1 = 1001,
    CommandLink2 = 1002,
    CommandLink3 = 1003,
}

public class TaskDialog : APIObject
{
    private static readonly Queue<TaskDialogResult> Answers = new();
    private readonly List<(TaskDialogCommandLinkId Id, string Text, string? Supporting)> _links = new();

    public TaskDialog(string title) => Title = title;

    public string Title { get; set; }
    public string? MainInstruction { get; set; }
    public string? MainContent { get; set; }
    public TaskDialogCommonButtons CommonButtons { get; set; }
    public TaskDialogResult DefaultButton { get; set; }
    public bool AllowCancellation { get; set; }

    public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, null);

    public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string? supportingContent)
    {
        _links.Add((id, mainContent, supportingContent));
    }

    public static TaskDialogResult Show(string title, string mainInstruction) =>
        new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

    public TaskDialogResult Show()
    {
        Console.WriteLine($"[TaskDialog] {Title}");
        if (!string.IsNullOrEmpty(MainInstruction)) Console.WriteLine(Indent(MainInstruction!));
        if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(Indent(MainContent!));
        foreach (var link in _links)
            Console.WriteLine($"    [{link.Id}] {link.Text}" + (link.Supporting is null ? "" : $" - {link.Supporting}"));
        var buttons = Buttons().ToList();
        if (buttons.Count > 0) Console.WriteLine("    buttons: " + string.Join(", ", buttons));

        TaskDialogResult result;
        lock (Answers)
            result = Answers.Count > 0 ? Answers.Dequeue() : DefaultResult(buttons);
        Console.WriteLine($"    -> {result}");
        return result;
    }

    /// <summary>The answer the next dialog gives instead of its default.</summary>
    internal static void QueueAnswer(TaskDialogResult answer)
    {
        lock (Answers) Answers.Enqueue(answer);
    }

    /// <summary>The default button, else the first command link, else the first common button (Close when none).</summary>
    private TaskDialogResult DefaultResult(List<TaskDialogResult> buttons)
    {
        if (DefaultButton != TaskDialogResult.None) return DefaultButton;
        if (_links.Count > 0) return (TaskDialogResult)_links[0].Id;
        return buttons.Count > 0 ? buttons[0] : TaskDialogResult.Close;
    }

    private IEnumerable<TaskDialogResult> Buttons()
    {
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Ok)) yield return TaskDialogResult.Ok;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Yes)) yield return TaskDialogResult.Yes;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.No)) yield return TaskDialogResult.No;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Retry)) yield return TaskDialogResult.Retry;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel)) yield return TaskDialogResult.Cancel;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Close)) yield return TaskDialogResult.Close;
    }

    private static string Indent(string text) => "    " + text.Replace("\n", "\n    ");
}
