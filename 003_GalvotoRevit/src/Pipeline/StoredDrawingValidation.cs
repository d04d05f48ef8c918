/*
 * Defines the record shapes for a stored drawing (drawn parts, styled texts and plain texts) and
 * two static checks. One check recognizes two short byte patterns that return a fixed integer. The
 * other tests projected 2D points against a view box widened by a margin and reports the first
 * failure as a reason string.
 */
namespace Galvoto.Revit.Pipeline;

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

internal sealed record StoredDrawnPart(
    StoredDrawnPartKind Kind,
    IReadOnlyList<XYZ> Points,
    IReadOnlyList<int>? EdgeStarts = null);

internal sealed record StoredDrawnText(
    string Text,
    XYZ Origin,
    bool Unseen,
    bool InInstance,
    string Font,
    double SizeMm,
    double WidthFactor,
    bool Bold,
    bool Italic,
    bool Underline,
    IReadOnlyList<XYZ> Box);

internal sealed record StoredPlainText(
    string Text,
    bool Unseen,
    double Height,
    double ModelWidth,
    IReadOnlyList<XYZ> Box);

internal sealed record StoredDrawing(
    IReadOnlyList<StoredDrawnPart> Body,
    IReadOnlyList<StoredDrawnPart> Outside,
    IReadOnlyList<StoredDrawnText> Texts,
    IReadOnlyList<StoredPlainText> PlainTexts)
{
    public int ConditionalNodes { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a drawing built without setting Unseen yields an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<StoredDrawnPart> Unseen { get; init; } = Array.Empty<StoredDrawnPart>();
}

internal static class StoredDrawingValidation
{
    internal static bool TryParseReturnLiteral(byte[] code, out int value)
    {
        // Every false return leaves value at -1, including a null buffer or one shorter than three
        // bytes.
        value = -1;
        if (code is null || code.Length < 3)
            return false;

        // `xor eax, eax; ret` - returns zero.
        if ((code[0] == 0x33 || code[0] == 0x31) && code[1] == 0xC0 && code[2] == 0xC3)
        {
            value = 0;
            return true;
        }

        // `mov eax, imm32; ret` - returns the 32-bit immediate.
        if (code.Length >= 6 && code[0] == 0xB8 && code[5] == 0xC3)
        {
            // Reads the four bytes after the opcode, indexes 1 to 4, in the platform's byte order.
            value = System.BitConverter.ToInt32(code, 1);
            return true;
        }

        return false;
    }

    internal static bool AreProjectedPointsWithinBounds(
        IReadOnlyList<(double U, double V)> points,
        double boxMinU,
        double boxMaxU,
        double boxMinV,
        double boxMaxV,
        double marginFeet,
        out string reason)
    {
        reason = "";
        if (!IsFinite(boxMinU)
            || !IsFinite(boxMaxU)
            || !IsFinite(boxMinV)
            || !IsFinite(boxMaxV)
            || !IsFinite(marginFeet)
            || marginFeet < 0)
        {
            reason = "invalid view bounding box";
            return false;
        }

        // The margin widens each side, and the comparisons below are inclusive. For example, a U
        // range of 0 to 10 with a margin of 0.5 accepts u from -0.5 through 10.5.
        var minU = boxMinU - marginFeet;
        var maxU = boxMaxU + marginFeet;
        var minV = boxMinV - marginFeet;
        var maxV = boxMaxV + marginFeet;
        // An empty point list passes with an empty reason. Otherwise the first non-finite or
        // out-of-range point ends the check.
        foreach (var (u, v) in points)
        {
            if (!IsFinite(u) || !IsFinite(v))
            {
                reason = "produced non-finite coordinates";
                return false;
            }

            if (u < minU || u > maxU || v < minV || v > maxV)
            {
                reason = "stored bounds outside view bounding box";
                return false;
            }
        }

        return true;
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
