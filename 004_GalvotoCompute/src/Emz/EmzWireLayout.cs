/*
 * Constants for a flat layout of view-element rows: each row spans RowWidth slots,
 * EmzViewElementRow gives each column's offset, and Flags holds bit values.
 */
namespace Galvoto.Compute.Emz;

public static class EmzViewElementFlags
{
    /// <summary>
    /// Equals the last column offset (TextCount, 10) plus one, so adding a column means updating
    /// both.
    /// </summary>
    public const int RowWidth = 11;
    /// <summary>
    /// Bit values for the Flags column; combine them with OR.
    /// </summary>
    public const long Halftone = 1L;
    public const long Blocks = 2L;
}

/// <summary>Column offsets within one view-element row.</summary>
public static class EmzViewElementRow
{
    public const int ElementId = 0;
    public const int LinkInstanceId = 1;
    public const int Layer = 2;
    public const int Category = 3;
    public const int Kind = 4;
    public const int Trade = 5;
    public const int Flags = 6;
    public const int FirstSegment = 7;
    public const int SegmentCount = 8;
    public const int FirstText = 9;
    public const int TextCount = 10;
}

public static class EmzWireSchema
{
    public const int Version = 6;
}
