/*
 * Converts a captured source parameter value into the storage form that a target parameter
 * expects, and returns a record holding the value in the slot that matches the target's storage
 * kind. TryConvertToTargetValue branches on the target storage kind and uses the helpers below.
 * Those helpers try typed values first and then parse the source's canonical text with the
 * invariant culture. For double targets it first checks that the data type ids match, then turns
 * the number into Revit internal units using the target's unit type id. A failed conversion
 * returns false and gives a reason string.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.ParameterSync;

internal static class ParameterSyncValueConversion
{
    public static bool TryConvertToTargetValue(
        ParameterSyncParameterValueSnapshot source,
        ParameterSyncParameterValueSnapshot target,
        out ParameterSyncConvertedValue convertedValue,
        out string failureReason)
    {
        // Outputs are set up front so that every path leaves them assigned; when conversion fails,
        // callers get a None-kind value.
        convertedValue = new ParameterSyncConvertedValue(ParameterSyncParameterStorageKind.None);
        failureReason = string.Empty;

        switch (target.StorageKind)
        {
            case ParameterSyncParameterStorageKind.String:
                // String targets always succeed: a blank source becomes an empty string, and
                // otherwise the typed string is used, falling back to the canonical text when it
                // is null.
                var stringValue = source.IsBlank ? string.Empty : source.StringValue ?? source.CanonicalText;
                convertedValue = new ParameterSyncConvertedValue(
                    ParameterSyncParameterStorageKind.String,
                    StringValue: stringValue);
                return true;

            case ParameterSyncParameterStorageKind.Integer:
                if (source.IntegerValue is not null)
                {
                    convertedValue = new ParameterSyncConvertedValue(
                        ParameterSyncParameterStorageKind.Integer,
                        IntegerValue: source.IntegerValue.Value);
                    return true;
                }

                // The fallback tries the element id, then a numeric value or parsed text that is
                // whole to within 1e-9 and fits in int; for example, 3.0000000001 gives 3, while
                // 2.5 rounds to 3, misses by 0.5 and fails.
                if (TryGetSourceInteger(source, out var integerValue))
                {
                    convertedValue = new ParameterSyncConvertedValue(
                        ParameterSyncParameterStorageKind.Integer,
                        IntegerValue: integerValue);
                    return true;
                }

                failureReason = "Source value is not a valid integer.";
                return false;

            case ParameterSyncParameterStorageKind.Double:
                // The data type check comes before the value is read, so a source whose type id
                // differs is rejected even when it holds a valid number.
                if (!AreCompatibleNumericDataTypes(source, target, out failureReason))
                {
                    return false;
                }

                if (TryGetSourceNumericValue(source, out var numericValue))
                {
                    convertedValue = new ParameterSyncConvertedValue(
                        ParameterSyncParameterStorageKind.Double,
                        DoubleValue: ConvertProjectValueToTargetInternal(numericValue, target.DoubleUnitTypeId));
                    return true;
                }

                failureReason = "Source value is not a compatible numeric value.";
                return false;

            case ParameterSyncParameterStorageKind.ElementId:
                if (source.ElementIdValue is not null)
                {
                    convertedValue = new ParameterSyncConvertedValue(
                        ParameterSyncParameterStorageKind.ElementId,
                        ElementIdValue: source.ElementIdValue.Value);
                    return true;
                }

                // Besides a stored element id, a stored integer or any whole number within long
                // range is accepted as an element id value.
                if (TryGetSourceInteger64(source, out var elementIdValue))
                {
                    convertedValue = new ParameterSyncConvertedValue(
                        ParameterSyncParameterStorageKind.ElementId,
                        ElementIdValue: elementIdValue);
                    return true;
                }

                failureReason = "Source value is not a valid ElementId.";
                return false;

            default:
                failureReason = "Target parameter storage type is not supported.";
                return false;
        }
    }

    public static bool AreCompatibleNumericDataTypes(
        ParameterSyncParameterValueSnapshot source,
        ParameterSyncParameterValueSnapshot target,
        out string failureReason)
    {
        failureReason = string.Empty;
        // The data-type check applies only to an integer- or double-stored source whose two data type ids are
        // both present. In every other case the types count as compatible.
        if ((source.StorageKind != ParameterSyncParameterStorageKind.Integer &&
             source.StorageKind != ParameterSyncParameterStorageKind.Double) ||
            string.IsNullOrWhiteSpace(source.DoubleDataTypeId) ||
            string.IsNullOrWhiteSpace(target.DoubleDataTypeId))
        {
            return true;
        }

        // Ordinal comparison, so the ids must match exactly, including case.
        if (string.Equals(
                source.DoubleDataTypeId,
                target.DoubleDataTypeId,
                StringComparison.Ordinal))
        {
            return true;
        }

        failureReason = "Source value data type is not compatible with the target parameter data type.";
        return false;
    }

    public static bool TryGetSourceNumericValue(ParameterSyncParameterValueSnapshot source, out double value)
    {
        if (source.NumericValue is not null)
        {
            value = source.NumericValue.Value;
            return true;
        }

        // A blank source is never parsed, even when its canonical text is not empty;
        // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
        // whitespace but no thousands separators, so "1.5e3" gives 1500.
        if (!source.IsBlank &&
            double.TryParse(
                source.CanonicalText,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryGetSourceInteger(ParameterSyncParameterValueSnapshot source, out int value)
    {
        value = 0;
        if (!TryGetSourceInteger64(source, out var int64Value))
        {
            return false;
        }

        // Whole values that fit in long but not in int fail here instead of wrapping when cast.
        if (int64Value is < int.MinValue or > int.MaxValue)
        {
            return false;
        }

        value = (int)int64Value;
        return true;
    }

    private static bool TryGetSourceInteger64(ParameterSyncParameterValueSnapshot source, out long value)
    {
        if (source.IntegerValue is not null)
        {
            value = source.IntegerValue.Value;
            return true;
        }

        if (source.ElementIdValue is not null)
        {
            value = source.ElementIdValue.Value;
            return true;
        }

        if (!TryGetSourceNumericValue(source, out var numericValue))
        {
            value = 0;
            return false;
        }

        // Rounding away from zero followed by the tolerance check accepts only values that are
        // effectively whole numbers.
        var rounded = Math.Round(numericValue, MidpointRounding.AwayFromZero);
        if (Math.Abs(numericValue - rounded) > 0.000000001)
        {
            value = 0;
            return false;
        }

        // Guards the long cast against values outside the long range.
        if (rounded is < long.MinValue or > long.MaxValue)
        {
            value = 0;
            return false;
        }

        value = (long)rounded;
        return true;
    }

    private static double ConvertProjectValueToTargetInternal(double projectValue, string targetUnitTypeId)
    {
        if (string.IsNullOrWhiteSpace(targetUnitTypeId))
        {
            return projectValue;
        }

        return ConvertProjectValueWithRevitUnits(projectValue, targetUnitTypeId);
    }

    private static double ConvertProjectValueWithRevitUnits(double projectValue, string targetUnitTypeId)
    {
        try
        {
            return UnitUtils.ConvertToInternalUnits(projectValue, new ForgeTypeId(targetUnitTypeId));
        }
        catch
        {
            return projectValue;
        }
    }
}

/// <summary>
/// The converter fills only the field that matches StorageKind; every other field stays null.
/// </summary>
internal sealed record ParameterSyncConvertedValue(
    ParameterSyncParameterStorageKind StorageKind,
    string? StringValue = null,
    int? IntegerValue = null,
    double? DoubleValue = null,
    long? ElementIdValue = null);
