using System;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Applies element-specific overlap tolerance to view display limits.
/// </summary>
/// <remarks>
/// Cuttable categories keep the view's depth range unchanged. Any other element
/// with finite depth bounds that starts at or before the maximum view depth but
/// extends past it gets the maximum depth widened to its own maximum depth plus
/// a 1 mm clearance.
/// </remarks>
public static class ViewElementDisplayLimits
{
    internal const double NearClearanceMm = 1.0;

    /// <summary>
    /// Creates per-element limits from base view limits.
    /// </summary>
    public static ViewModelDisplayLimits ForElement(
        ViewModelDisplayLimits viewLimits,
        bool categoryIsCuttable,
        double elementMinimumDepthMm,
        double elementMaximumDepthMm)
    {
        if (viewLimits is null)
        {
            throw new ArgumentNullException(nameof(viewLimits));
        }

        var baseDepth = viewLimits.DepthRange;
        // The range widens only when the element starts at or before the view's maximum depth and
        // ends strictly past it. Example: view max 100 and element 40..130 give a new max of 131.
        // Element min 100 still counts, while an element max of exactly 100 leaves the range
        // unchanged.
        if (categoryIsCuttable ||
            !IsFinite(elementMinimumDepthMm) ||
            !IsFinite(elementMaximumDepthMm) ||
            elementMinimumDepthMm > baseDepth.MaximumDepthMm ||
            elementMaximumDepthMm <= baseDepth.MaximumDepthMm)
        {
            return viewLimits;
        }

        // The boundary and minimum depth are kept. The new maximum is greater than the old one, so
        // the range stays valid.
        return new ViewModelDisplayLimits(
            viewLimits.Boundary,
            new ViewDepthRange(
                baseDepth.MinimumDepthMm,
                elementMaximumDepthMm + NearClearanceMm));
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
