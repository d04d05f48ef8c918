using System.Windows.Input;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// Move target for an unclassified row. <c>DisplayName</c> is the menu label.
/// </summary>
public abstract record MoveTarget(string DisplayName);

/// <summary>Move target that names a target instance.</summary>
public sealed record InstanceMoveTarget(string InstanceName, string DisplayName)
    : MoveTarget(DisplayName);

/// <summary>The ignore sentinel — not a real instance.</summary>
public sealed record IgnoredMoveTarget() : MoveTarget("Ignored");

/// <summary>
/// Seed data for an unclassified row.
/// </summary>
public sealed record UnclassifiedElementSeed(
    string ElementGroup,
    string FamilyName,
    string TypeName,
    int UsageCount,
    string Rationale);

public sealed class UnclassifiedElementViewModel
{
    public UnclassifiedElementViewModel(
        string groupName,
        string familyName,
        string typeName,
        int usageCount,
        string rationale,
        IReadOnlyList<MoveTarget> targetInstances,
        Action<UnclassifiedElementViewModel, MoveTarget> moveTo,
        Action<UnclassifiedElementViewModel> deleteRow)
    {
        Guard.ThrowIfNull(moveTo);
        Guard.ThrowIfNull(deleteRow);

        GroupName = groupName;
        FamilyName = familyName;
        TypeName = typeName;
        UsageCount = usageCount;
        Rationale = rationale ?? string.Empty;
        TargetInstances = targetInstances ?? Array.Empty<MoveTarget>();
        // CanExecute gates out rows with zero targets.
        MoveToCommand = new DelegateCommand<MoveTarget>(
            target => moveTo(this, target),
            _ => TargetInstances.Count > 0);
        DeleteCommand = new DelegateCommand(() => deleteRow(this));
    }

    public string GroupName { get; }
    public string FamilyName { get; }
    public string TypeName { get; }
    public int UsageCount { get; }
    public string Rationale { get; }

    public string DisplayName => $"{FamilyName} · {TypeName}";
    public string UsageDisplay => UsageCount == 1 ? "1 element in view" : $"{UsageCount} elements in view";
    public bool HasRationale => !string.IsNullOrWhiteSpace(Rationale);

    // Never null: an empty list when there are no targets.
    public IReadOnlyList<MoveTarget> TargetInstances { get; }

    public ICommand MoveToCommand { get; }

    /// <summary>Deletes this row.</summary>
    public ICommand DeleteCommand { get; }
}
