/*
 * A row model for one ignored family in one group. It holds the names and type lines given at
 * construction, joins the type lines for display, and hands deletion to the callback supplied by
 * the list's owner.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Galvoto.Revit.UI.ConfigEditor;

/* One ignored family in one group, as a row in the editor's ignore list. */
public sealed class IgnoredFamilyRowViewModel
{
    public IgnoredFamilyRowViewModel(
        string groupName,
        string groupDisplayName,
        string familyName,
        IReadOnlyList<string> typeLines,
        Action<IgnoredFamilyRowViewModel> delete)
    {
        GroupName = groupName;
        GroupDisplayName = groupDisplayName;
        FamilyName = familyName;
        TypeLines = typeLines;
        // The command passes this row to the delete callback, so the owner can tell which row to
        // remove.
        DeleteCommand = new DelegateCommand(() => delete(this), null);
    }

    public string GroupName { get; }

    public string GroupDisplayName { get; }

    public string FamilyName { get; }

    public IReadOnlyList<string> TypeLines { get; }

    /// <summary>
    /// The type lines are joined with a comma and a space, so the types A and B show as "A, B".
    /// </summary>
    public string TypeSummary => string.Join(", ", TypeLines);

    public ICommand DeleteCommand { get; }
}
