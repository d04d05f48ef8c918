namespace Galvoto.Revit.Host.Update;

/// <summary>
/// The outcome of an update prepare, apply, or rollback operation.
/// </summary>
/// <param name="Result">Whether the update succeeded, failed cleanly, or needs a restart.</param>
/// <param name="ErrorMessage">
/// Human-readable description of what went wrong when <paramref name="Result"/> is not
/// <see cref="UpdateResult.Succeeded"/>. Null on success.
/// </param>
public sealed record UpdatePrepareResult(UpdateResult Result, string? ErrorMessage);
