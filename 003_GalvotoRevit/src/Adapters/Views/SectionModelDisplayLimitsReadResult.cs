/*
 * Result of reading a section's model display limits, holding either bounded limits or a failure
 * reason. The private constructor is reached only through Success and Fail, so Limits is non-null
 * exactly when Failure is None. Callers can therefore test Limits for null, as
 * ReadSectionPlacementContext does, instead of checking the reason.
 */
using System;
using Galvoto.Compute.Placement;

namespace Galvoto.Revit.Adapters.Views;

public sealed record SectionModelDisplayLimitsReadResult
{
    private SectionModelDisplayLimitsReadResult(
        ViewModelDisplayLimits? limits, SectionModelDisplayLimitsFailure failure)
    {
        Limits = limits;
        Failure = failure;
    }

    public ViewModelDisplayLimits? Limits { get; }

    public SectionModelDisplayLimitsFailure Failure { get; }

    /// <summary>
    /// An uncropped boundary is rejected so that a successful result always carries a real crop
    /// rectangle.
    /// </summary>
    public static SectionModelDisplayLimitsReadResult Success(ViewModelDisplayLimits limits)
    {
        if (limits is null)
            throw new ArgumentNullException(nameof(limits));
        if (limits.Boundary.IsUncropped)
            throw new ArgumentException(
                "Section model display limits require a bounded model crop.", nameof(limits));

        return new SectionModelDisplayLimitsReadResult(limits, SectionModelDisplayLimitsFailure.None);
    }

    public static SectionModelDisplayLimitsReadResult Fail(SectionModelDisplayLimitsFailure reason)
    {
        // None and values outside the enum's defined members are rejected, which keeps every
        // failed result carrying a meaningful reason.
        if (reason == SectionModelDisplayLimitsFailure.None
            || !Enum.IsDefined(typeof(SectionModelDisplayLimitsFailure), reason))
            throw new ArgumentOutOfRangeException(
                nameof(reason), reason, "A defined failure reason other than None is required.");

        return new SectionModelDisplayLimitsReadResult(null, reason);
    }
}
