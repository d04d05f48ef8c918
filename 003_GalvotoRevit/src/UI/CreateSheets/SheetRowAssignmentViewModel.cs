/*
 * Wraps one parsed sheet row with its own title block choice. A user change through the
 * SelectedTitleBlock setter calls back to the owning view model, which marks the row customized.
 * SetSelectedTitleBlock changes the choice without that callback.
 */
using System;
using System.Collections.Generic;

namespace Galvoto.Revit.UI.CreateSheets;

/// <summary>
/// View-model wrapper around a parsed <see cref="SheetRow"/> with a per-row
/// title block selection.
/// </summary>
public sealed class SheetRowAssignmentViewModel : ObservableObject
{
    private readonly Action<SheetRowAssignmentViewModel>? _onSelectionChanged;
    private TitleBlockOption? _selectedTitleBlock;

    public SheetRowAssignmentViewModel(
        SheetRow row,
        IReadOnlyList<TitleBlockOption> availableTitleBlocks,
        TitleBlockOption? initialTitleBlock,
        Action<SheetRowAssignmentViewModel>? onSelectionChanged)
    {
        Row = row ?? throw new ArgumentNullException(nameof(row));
        AvailableTitleBlocks = availableTitleBlocks ?? throw new ArgumentNullException(nameof(availableTitleBlocks));
        _onSelectionChanged = onSelectionChanged;
        // The initial value bypasses the setter, so construction never fires the callback or marks
        // the row customized.
        _selectedTitleBlock = initialTitleBlock;
    }

    public SheetRow Row { get; }

    public IReadOnlyList<TitleBlockOption> AvailableTitleBlocks { get; }

    public int SourceRowIndex => Row.SourceRowIndex;

    public string SheetNumber => Row.SheetNumber;

    public string SheetName => Row.SheetName;

    public TitleBlockOption? SelectedTitleBlock
    {
        get => _selectedTitleBlock;
        set
        {
            if (SetProperty(ref _selectedTitleBlock, value))
            {
                // Fires only on an actual change; selecting the already chosen block does nothing.
                _onSelectionChanged?.Invoke(this);
            }
        }
    }

    public bool IsCustomized { get; set; }

    /// <summary>
    /// The owner uses this to push default changes, so those rows are not flagged customized and
    /// keep following the default.
    /// </summary>
    public void SetSelectedTitleBlock(TitleBlockOption? value)
    {
        SetProperty(ref _selectedTitleBlock, value);
    }
}
