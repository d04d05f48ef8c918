namespace Galvoto.Revit.Host.Update;

/// <summary>
/// Outcome of an update prepare, apply or rollback.
/// </summary>
public enum UpdateResult
{
    Succeeded,
    FailedNoStateChanged,
    FailedRolledBack,
}
