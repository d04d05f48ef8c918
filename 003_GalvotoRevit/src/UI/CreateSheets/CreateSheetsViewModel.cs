/*
 * Backs the create-sheets dialog, where the user picks a default title block and a sheet list
 * file, then adjusts title blocks per row. Browse opens a file dialog and parses the file through
 * CreateSheetsFileParser. It builds one row assignment per parsed row, seeded with the current
 * default. Changing the default rewrites every row not yet customized, and a user pick on a row
 * marks that row customized through a callback. Counts, status text, CanCreate and the blocked
 * reason are computed on each read, so every state change must re-raise their notifications.
 * Create stores a CreateSheetsRequest in Request and raises RequestClose(true), while Cancel
 * raises RequestClose(false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;

namespace Galvoto.Revit.UI.CreateSheets;

public sealed class CreateSheetsViewModel : ObservableObject
{
    /// <summary>
    /// Caps PreviewAssignments, and the remainder is reported by HiddenAssignmentCount; for 35
    /// parsed rows the preview holds 20 and 15 are hidden.
    /// </summary>
    public const int PreviewRowLimit = 20;

    private readonly DelegateCommand _browseCommand;
    private readonly DelegateCommand _createCommand;
    private readonly DelegateCommand _cancelCommand;
    /// <summary>
    /// One list shared as the choice list of every row; the constructor rejects null.
    /// </summary>
    private readonly IReadOnlyList<TitleBlockOption> _allTitleBlocks;

    private TitleBlockOption? _defaultTitleBlock;
    private string? _selectedFilePath;
    /// <summary>
    /// ParseSelectedFile and ResetParseState write these fields directly rather than through the
    /// property setters, then raise all notifications together at the end.
    /// </summary>
    private IReadOnlyList<SheetRow> _parsedRows = Array.Empty<SheetRow>();
    private IReadOnlyList<SheetRowAssignmentViewModel> _assignments = Array.Empty<SheetRowAssignmentViewModel>();
    private IReadOnlyList<SheetRowAssignmentViewModel> _previewAssignments = Array.Empty<SheetRowAssignmentViewModel>();
    private IReadOnlyList<CreateSheetsParseWarning> _parseWarnings = Array.Empty<CreateSheetsParseWarning>();
    private string? _parseFatalError;
    private bool _parseExceededRowCap;
    private bool _hasParsedFile;

    public CreateSheetsViewModel(IReadOnlyList<TitleBlockOption> titleBlocks)
    {
        _allTitleBlocks = titleBlocks ?? throw new ArgumentNullException(nameof(titleBlocks));

        _browseCommand = new DelegateCommand(Browse, () => true);
        // CanExecute is re-read only when RaiseCanCreateChanged fires, so every change that
        // affects CanCreate must end with that call.
        _createCommand = new DelegateCommand(Create, () => CanCreate);
        _cancelCommand = new DelegateCommand(Cancel, () => true);
    }

    /// <summary>
    /// Carries true after Request has been built and false on cancel; the window uses it as its
    /// dialog result.
    /// </summary>
    public event Action<bool>? RequestClose;

    public IReadOnlyList<TitleBlockOption> AllTitleBlocks => _allTitleBlocks;

    public TitleBlockOption? DefaultTitleBlock
    {
        get => _defaultTitleBlock;
        set
        {
            // Runs only on a real change: rows the user has not customized take the new default
            // and customized rows keep their pick. Setting null leaves rows as they are, because
            // propagation returns early, but CanCreate turns false.
            if (SetProperty(ref _defaultTitleBlock, value))
            {
                PropagateDefaultToUncustomizedRows();
                OnPropertyChanged(nameof(DistinctTitleBlockCount));
                OnPropertyChanged(nameof(CustomizedAssignmentCount));
                OnPropertyChanged(nameof(StatusLine));
                RaiseCanCreateChanged();
            }
        }
    }

    public string? SelectedFilePath
    {
        get => _selectedFilePath;
        private set
        {
            if (SetProperty(ref _selectedFilePath, value))
            {
                OnPropertyChanged(nameof(SelectedFileDisplay));
                OnPropertyChanged(nameof(HasSelectedFile));
            }
        }
    }

    public string SelectedFileDisplay
    {
        // Shows the file name only, without its folder.
        get => string.IsNullOrEmpty(_selectedFilePath)
            ? "No file selected"
            : System.IO.Path.GetFileName(_selectedFilePath);
    }

    public bool HasSelectedFile => !string.IsNullOrEmpty(_selectedFilePath);

    public IReadOnlyList<SheetRowAssignmentViewModel> Assignments
    {
        get => _assignments;
        // Raises only its own change; ParseSelectedFile raises the dependent counts and status
        // afterwards.
        private set => SetProperty(ref _assignments, value);
    }

    public IReadOnlyList<SheetRowAssignmentViewModel> PreviewAssignments
    {
        get => _previewAssignments;
        private set => SetProperty(ref _previewAssignments, value);
    }

    public IReadOnlyList<CreateSheetsParseWarning> ParseWarnings
    {
        get => _parseWarnings;
        private set
        {
            if (SetProperty(ref _parseWarnings, value))
            {
                OnPropertyChanged(nameof(HasParseWarnings));
            }
        }
    }

    public bool HasParseWarnings => _parseWarnings.Count > 0;

    public string? ParseFatalError
    {
        get => _parseFatalError;
        private set
        {
            if (SetProperty(ref _parseFatalError, value))
            {
                OnPropertyChanged(nameof(HasParseFatalError));
            }
        }
    }

    public bool HasParseFatalError => !string.IsNullOrEmpty(_parseFatalError);

    public bool ParseExceededRowCap
    {
        get => _parseExceededRowCap;
        private set
        {
            if (SetProperty(ref _parseExceededRowCap, value))
            {
                OnPropertyChanged(nameof(HasParseExceededRowCap));
            }
        }
    }

    public bool HasParseExceededRowCap => _parseExceededRowCap;

    public bool HasParsedFile
    {
        get => _hasParsedFile;
        private set
        {
            if (SetProperty(ref _hasParsedFile, value))
            {
                OnPropertyChanged(nameof(StatusLine));
            }
        }
    }

    public string StatusLine
    {
        get
        {
            // Empty text is returned both after a fatal parse error and before any file has
            // parsed, so no partial counts show.
            if (HasParseFatalError)
            {
                return string.Empty;
            }

            if (!HasParsedFile)
            {
                return string.Empty;
            }

            var validCount = _assignments.Count;
            // Each parse warning is counted as one skipped row.
            var skippedCount = _parseWarnings.Count;
            var distinct = DistinctTitleBlockCount;
            var customized = CustomizedAssignmentCount;

            var head = skippedCount == 0
                ? $"{validCount} valid row{(validCount == 1 ? string.Empty : "s")}"
                : $"{validCount} valid row{(validCount == 1 ? string.Empty : "s")} · {skippedCount} skipped";

            // For 12 rows, 3 warnings, 2 distinct blocks and 1 customized row this gives "12 valid
            // rows · 3 skipped · 2 distinct title blocks · 1 customized". With only one distinct
            // block, the customized count is dropped even when rows are marked customized.
            if (customized > 0 && distinct > 1)
            {
                return $"{head} · {distinct} distinct title blocks · {customized} customized";
            }

            if (distinct > 1)
            {
                return $"{head} · {distinct} distinct title blocks";
            }

            return head;
        }
    }

    public int DistinctTitleBlockCount
    {
        get
        {
            if (_assignments.Count == 0)
            {
                return 0;
            }

            // Compares title blocks by their id value as a long. Rows with no selection add
            // nothing, so all-null rows count as 0.
            var ids = new HashSet<long>();
            foreach (var assignment in _assignments)
            {
                if (assignment.SelectedTitleBlock is not null)
                {
                    ids.Add(assignment.SelectedTitleBlock.Id.GetIdValue());
                }
            }

            return ids.Count;
        }
    }

    public int CustomizedAssignmentCount
    {
        get
        {
            var count = 0;
            foreach (var assignment in _assignments)
            {
                if (assignment.IsCustomized)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Max keeps the value at zero or above; for 35 rows and a preview of 20 it returns 15.
    /// </summary>
    public int HiddenAssignmentCount => Math.Max(0, _assignments.Count - _previewAssignments.Count);

    /// <summary>
    /// The assignment count is checked separately because AllAssignmentsHaveTitleBlock returns true
    /// for an empty list.
    /// </summary>
    public bool CanCreate =>
        _defaultTitleBlock is not null
        && _hasParsedFile
        && !HasParseFatalError
        && _assignments.Count > 0
        && AllAssignmentsHaveTitleBlock();

    public string? CreateBlockedReason
    {
        get
        {
            // Checks run in a fixed order and the first that fails supplies the message. An empty
            // project therefore reports the missing title blocks instead of asking for a default,
            // and null means nothing blocks creation.
            if (_allTitleBlocks.Count == 0)
            {
                return "No title blocks are loaded in this project. Load a title block family and try again.";
            }

            if (_defaultTitleBlock is null)
            {
                return "Pick a default title block to continue.";
            }

            if (HasParseFatalError)
            {
                return _parseFatalError;
            }

            if (!_hasParsedFile)
            {
                return "Pick a sheet list file to continue.";
            }

            if (_assignments.Count == 0)
            {
                return "The file has no valid rows to create.";
            }

            if (!AllAssignmentsHaveTitleBlock())
            {
                return "One or more rows are missing a title block. Pick a title block for every row.";
            }

            return null;
        }
    }

    public bool HasCreateBlockedReason => CreateBlockedReason is not null;

    public CreateSheetsRequest? Request { get; private set; }

    public ICommand BrowseCommand => _browseCommand;

    public ICommand CreateCommand => _createCommand;

    public ICommand CancelCommand => _cancelCommand;

    private bool AllAssignmentsHaveTitleBlock()
    {
        foreach (var assignment in _assignments)
        {
            if (assignment.SelectedTitleBlock is null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses SetSelectedTitleBlock, which skips the row callback, so these rows stay uncustomized
    /// and keep following later default changes.
    /// </summary>
    private void PropagateDefaultToUncustomizedRows()
    {
        if (_defaultTitleBlock is null || _assignments.Count == 0)
        {
            return;
        }

        foreach (var assignment in _assignments)
        {
            if (!assignment.IsCustomized)
            {
                assignment.SetSelectedTitleBlock(_defaultTitleBlock);
            }
        }

        OnPropertyChanged(nameof(DistinctTitleBlockCount));
        OnPropertyChanged(nameof(CustomizedAssignmentCount));
        OnPropertyChanged(nameof(StatusLine));
        RaiseCanCreateChanged();
    }

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select sheet list file",
            Filter = "Sheet list files (*.xlsx;*.xlsm;*.csv)|*.xlsx;*.xlsm;*.csv"
                + "|Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm"
                + "|CSV files (*.csv)|*.csv",
            Multiselect = false,
            CheckFileExists = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // ShowDialog returns a nullable bool, so only an explicit true proceeds; cancelling keeps
        // the previous file and parse results.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The path is set first so the file name display updates before parsing replaces the row
        // state.
        SelectedFilePath = dialog.FileName;
        ParseSelectedFile();
    }

    private void ParseSelectedFile()
    {
        if (string.IsNullOrEmpty(_selectedFilePath))
        {
            ResetParseState();
            return;
        }

        var result = CreateSheetsFileParser.Parse(_selectedFilePath);

        _parsedRows = result.Rows;
        _parseWarnings = result.Warnings;
        _parseFatalError = result.FatalError?.Reason;
        _parseExceededRowCap = result.ExceededRowCap;
        // A fatal error leaves HasParsedFile false, which blocks CanCreate and blanks the status
        // line.
        _hasParsedFile = !result.HasFatalError;

        // Every new row starts with the current default, which is null if none is picked yet, and
        // starts uncustomized. A default picked later reaches these rows through propagation.
        var defaultTitleBlock = _defaultTitleBlock;
        var initialAssignments = new List<SheetRowAssignmentViewModel>(_parsedRows.Count);
        foreach (var row in _parsedRows)
        {
            var assignment = new SheetRowAssignmentViewModel(
                row,
                _allTitleBlocks,
                defaultTitleBlock,
                MarkAssignmentCustomized);
            initialAssignments.Add(assignment);
        }

        Assignments = initialAssignments;
        // A copy is taken only over the limit; otherwise the preview is the same list instance as
        // Assignments.
        PreviewAssignments = _assignments.Count > PreviewRowLimit
            ? _assignments.Take(PreviewRowLimit).ToList()
            : _assignments;

        OnPropertyChanged(nameof(ParseWarnings));
        OnPropertyChanged(nameof(HasParseWarnings));
        OnPropertyChanged(nameof(ParseFatalError));
        OnPropertyChanged(nameof(HasParseFatalError));
        OnPropertyChanged(nameof(ParseExceededRowCap));
        OnPropertyChanged(nameof(HasParseExceededRowCap));
        OnPropertyChanged(nameof(HasParsedFile));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(DistinctTitleBlockCount));
        OnPropertyChanged(nameof(CustomizedAssignmentCount));
        OnPropertyChanged(nameof(HiddenAssignmentCount));
        OnPropertyChanged(nameof(CreateBlockedReason));
        OnPropertyChanged(nameof(HasCreateBlockedReason));
        RaiseCanCreateChanged();
    }

    /// <summary>
    /// Each row calls this from its own setter, so only user edits set the flag. Choosing the same
    /// block as the default still marks the row, and from then on it stops following default
    /// changes.
    /// </summary>
    private void MarkAssignmentCustomized(SheetRowAssignmentViewModel assignment)
    {
        assignment.IsCustomized = true;
        OnPropertyChanged(nameof(DistinctTitleBlockCount));
        OnPropertyChanged(nameof(CustomizedAssignmentCount));
        OnPropertyChanged(nameof(StatusLine));
        RaiseCanCreateChanged();
    }

    /// <summary>
    /// Returns every parse field to its empty starting state and raises the same notifications as a
    /// parse, so bound views and the Create button refresh.
    /// </summary>
    private void ResetParseState()
    {
        _parsedRows = Array.Empty<SheetRow>();
        _assignments = Array.Empty<SheetRowAssignmentViewModel>();
        _previewAssignments = Array.Empty<SheetRowAssignmentViewModel>();
        _parseWarnings = Array.Empty<CreateSheetsParseWarning>();
        _parseFatalError = null;
        _parseExceededRowCap = false;
        _hasParsedFile = false;

        OnPropertyChanged(nameof(PreviewAssignments));
        OnPropertyChanged(nameof(ParseWarnings));
        OnPropertyChanged(nameof(HasParseWarnings));
        OnPropertyChanged(nameof(ParseFatalError));
        OnPropertyChanged(nameof(HasParseFatalError));
        OnPropertyChanged(nameof(ParseExceededRowCap));
        OnPropertyChanged(nameof(HasParseExceededRowCap));
        OnPropertyChanged(nameof(HasParsedFile));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(DistinctTitleBlockCount));
        OnPropertyChanged(nameof(CustomizedAssignmentCount));
        OnPropertyChanged(nameof(HiddenAssignmentCount));
        OnPropertyChanged(nameof(CreateBlockedReason));
        OnPropertyChanged(nameof(HasCreateBlockedReason));
        RaiseCanCreateChanged();
    }

    private void Create()
    {
        // The command can be executed without the button, so CanCreate is checked again here.
        if (!CanCreate || _defaultTitleBlock is null)
        {
            return;
        }

        var assignments = new List<SheetAssignment>(_assignments.Count);
        foreach (var assignment in _assignments)
        {
            // Any row without a title block abandons the whole request rather than sending a
            // partial one.
            if (assignment.SelectedTitleBlock is null)
            {
                return;
            }

            assignments.Add(new SheetAssignment
            {
                Row = assignment.Row,
                TitleBlockId = assignment.SelectedTitleBlock.Id
            });
        }

        Request = new CreateSheetsRequest(
            DefaultTitleBlockDisplayName: _defaultTitleBlock.DisplayName,
            FilePath: _selectedFilePath ?? string.Empty,
            Assignments: assignments,
            Warnings: _parseWarnings,
            ExceededRowCap: _parseExceededRowCap);

        // Request is assigned before this event, so code that reads Request once the dialog closes
        // sees the result.
        RequestClose?.Invoke(true);
    }

    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// One place that refreshes the Create button state together with the blocked-reason text bound
    /// next to it.
    /// </summary>
    private void RaiseCanCreateChanged()
    {
        _createCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(CreateBlockedReason));
        OnPropertyChanged(nameof(HasCreateBlockedReason));
    }
}
