namespace Galvoto.Revit.Adapters.Geometry;

/// <summary>
/// Classifies an end-condition length as present or absent after reading it
/// from Revit.
/// </summary>
internal static class ElbowExtensionLengthValue
{
    /// <summary>
    /// <c>0.0</c> is a legitimate present value; only a negative value, the
    /// adapter's absent sentinel, means "no value".
    /// </summary>
    internal static bool IsPresent(double rawValue) => rawValue >= 0.0;
}
