namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Verify result plus the finding (if any) to surface to the focused element.
/// </summary>
public sealed record ParameterSyncVerifyOutcome(
    ParameterSyncVerifyResult Result,
    ParameterSyncUserError? Error)
{
    /// <summary>
    /// Success means no finding was raised; the result is still carried either way.
    /// </summary>
    public bool IsSuccess => Error is null;
}

/// <summary>
/// Change result plus the finding (if any) to surface to the focused element.
/// </summary>
public sealed record ParameterSyncChangeOutcome(
    ParameterSyncChangeResult Result,
    ParameterSyncUserError? Error)
{
    /// <summary>
    /// Same rule as the verify outcome: a null error means success.
    /// </summary>
    public bool IsSuccess => Error is null;
}
