namespace Galvoto.Revit.UI.BugReport;

/// <summary>The note the user adds to a bug report.</summary>
public sealed class BugReportNoteViewModel : ObservableObject
{
    private string _note = string.Empty;

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value ?? string.Empty);
    }
}
