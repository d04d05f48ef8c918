/*
 * Immutable snapshot of the parameter sync dialog: its sections plus flags for busy state and
 * enabled actions.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>
/// Record equality checks Sections with the list's own Equals, which for List&lt;T&gt; or arrays
/// compares references.
/// </summary>
public sealed record ParameterSyncDialogState(
    IReadOnlyList<ParameterSyncSectionState> Sections,
    bool IsRunningTopToBottomOperation,
    bool IsAnySectionBusy,
    bool CanAddSection,
    bool CanVerify,
    bool CanChangeAll);
