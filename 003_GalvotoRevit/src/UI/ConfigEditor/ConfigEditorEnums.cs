namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>Where the editor's Back button returns to.</summary>
public enum ConfigEditorBackDestination
{
    Presets,
    ElementSetup,
}

public enum ConfigIssueSeverity
{
    Blocking,
    Error = Blocking,
    Warning,
}

public enum PresetApplyStatus
{
    Success,
    Info,
    Warning,
    Issue,
    Blocked,
}

/// <summary>Ordered by weight: the sidebar shows the larger of two severities.</summary>
public enum SidebarIssueSeverity
{
    None,
    Warning,
    Blocking,
}

public enum StartupBoosterSummaryKind
{
    Completed,
    Generated,
    GeneratedNotSaved,
    NothingMapped,
    Failed,
}
