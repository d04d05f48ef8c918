/*
 * Presents the result of a Startup Booster run as a modal summary. The constructor stores the
 * counts and optional message and makes the window its own DataContext. Computed display
 * properties switch on the summary kind. The dialog result reports the choice: true from the
 * unclassified button, false from Close.
 */
using System;
using System.Windows;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// Short Booster-only result for the Config Editor.
/// </summary>
public partial class StartupBoosterGenerationSummaryWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly StartupBoosterSummaryKind _kind;
    private readonly int _mappedCount;
    private readonly int _totalCount;
    private readonly int _unclassifiedCount;
    private readonly int _tagBindingCount;
    private readonly string? _message;

    public StartupBoosterGenerationSummaryWindow(
        StartupBoosterSummaryKind kind,
        int mappedCount,
        int totalCount,
        int unclassifiedCount,
        int tagBindingCount,
        string? message)
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);

        _kind = kind;
        _mappedCount = mappedCount;
        _totalCount = totalCount;
        _unclassifiedCount = unclassifiedCount;
        _tagBindingCount = tagBindingCount;
        _message = message;

        DataContext = this;

        // Enter activates the unclassified button only when there is something to show; otherwise,
        // including every Failed run, Close is the default.
        ShowUnclassifiedButton.IsDefault = HasUnclassified;
        CloseButton.IsDefault = !HasUnclassified;

        Closed += OnClosed;
    }

    /// <summary>
    /// A Failed run never offers unclassified types, even when the count is nonzero.
    /// </summary>
    public bool HasUnclassified =>
        _kind != StartupBoosterSummaryKind.Failed && _unclassifiedCount > 0;

    /// <summary>
    /// Any kind other than GeneratedNotSaved or Failed gets the completed heading.
    /// </summary>
    public string HeadingText => _kind switch
    {
        StartupBoosterSummaryKind.GeneratedNotSaved => "Generated, not saved",
        StartupBoosterSummaryKind.Failed => "Generation failed",
        _ => "Generation completed",
    };

    public bool ShowCoverage => _kind != StartupBoosterSummaryKind.Failed;

    public string CoverageText =>
        $"{_mappedCount} of {_totalCount} element types were mapped automatically";

    public bool ShowMessage => !string.IsNullOrWhiteSpace(_message);

    public string MessageText => _message ?? string.Empty;

    public bool ShowBindings =>
        _kind == StartupBoosterSummaryKind.Completed
        || _kind == StartupBoosterSummaryKind.GeneratedNotSaved;

    /// <summary>
    /// Singular only at exactly one: 1 gives "1 tag binding", 0 gives "0 tag bindings".
    /// </summary>
    public string BindingsText =>
        $"{_tagBindingCount} tag binding{(_tagBindingCount == 1 ? "" : "s")} in the generated config";

    public string UnclassifiedText =>
        $"{_unclassifiedCount} element type{(_unclassifiedCount == 1 ? "" : "s")} "
        + $"{(_unclassifiedCount == 1 ? "still needs" : "still need")} your attention";

    public bool ShowNote =>
        _kind == StartupBoosterSummaryKind.Completed
        || _kind == StartupBoosterSummaryKind.GeneratedNotSaved;

    /// <summary>
    /// ShowNote is true only for Completed and GeneratedNotSaved, so among those two the default
    /// text applies to GeneratedNotSaved.
    /// </summary>
    public string NoteText => _kind switch
    {
        StartupBoosterSummaryKind.Completed => "Note: This was a best-effort generation. Please review the mapping.",
        _ => "Note: Check that tag families are loaded, then refresh and try again.",
    };

    private void OnShowUnclassifiedClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window shown modally closes it and hands the value back to the
        // caller.
        SafeCallback.Run("StartupBoosterGenerationSummary.ShowUnclassified", () =>
        {
            DialogResult = true;
        });
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("StartupBoosterGenerationSummary.Close", () =>
        {
            DialogResult = false;
        });
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        SafeCallback.Run("StartupBoosterGenerationSummary.Closed", () =>
        {
            // Detaching the handler and clearing DataContext drops the window's self-references
            // once it has closed.
            Closed -= OnClosed;
            DataContext = null;
        });
    }
}
