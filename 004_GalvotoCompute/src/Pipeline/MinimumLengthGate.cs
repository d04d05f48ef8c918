namespace Galvoto.Compute.Pipeline
{
    /// <summary>
    /// The shared minimum-length-to-emit comparison. An element tags only while its measured length
    /// is STRICTLY GREATER than the family's minimum-length-to-emit; an element whose length is at or
    /// below that minimum emits nothing.
    /// </summary>
    internal static class MinimumLengthGate
    {
        /// <summary>
        /// Tolerance, in millimeters, added to the minimum so that a length landing just above an
        /// exact boundary still counts as at the minimum.
        /// </summary>
        internal const double ToleranceMm = 0.01;

        /// <summary>True when the measured length is at or below the family minimum (within tolerance).</summary>
        internal static bool IsAtOrBelowMinimum(double measuredLengthMm, double minimumLengthMm)
        {
            // With a minimum of 500 mm, a length of 500.01 mm still counts as at the minimum and
            // emits nothing, while 500.02 mm emits.
            return measuredLengthMm <= minimumLengthMm + ToleranceMm;
        }
    }
}
