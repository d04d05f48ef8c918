namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Which line each grid-reference dimension of a member stands on.
/// </summary>
public static class DimensionReferenceTarget
{
    /// <summary>
    /// Face lines are used only when the member says so; otherwise both sides share its
    /// Start-to-End line.
    /// </summary>
    public static bool UsesFace(IDimensionMember member) => member.ReferencesFace;
}
