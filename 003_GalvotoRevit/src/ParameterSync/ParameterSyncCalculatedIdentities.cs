/*
 * Holds the fixed keys, labels and arithmetic for two add-in calculated elevations, and the
 * level-derived lanes built from a base Level identity. A caller picks a height parameter with
 * ResolveHeightSource and classifies whether the inputs exist and can be read. It then computes
 * the value in internal feet, rounds the project-unit result and wraps it in an integer snapshot,
 * or a blank one. Level lanes add a "levelelev:" or "levelname:" prefix to the base key, and
 * TryGetBaseLevelStableKey strips that prefix back off. No member writes shared state, so calls
 * may come in any order.
 */
using System;
using System.Globalization;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Stable keys/formulas for add-in-only calculated elevation destinations.
/// </summary>
internal static class ParameterSyncCalculatedIdentities
{
    public const string AbsoluteElevationStableKey = "calc:absolute-elevation";
    public const string BottomElevationStableKey = "calc:bottom-elevation";

    public const string AbsoluteElevationFormula = "Level elev + Elev from Level";
    public const string BottomElevationFormula = "Elev from Level − Height/2 (rounded integer, center origin)";

    /// <summary>
    /// The order of these arrays matters. ResolveHeightSource checks "Height" before the built-in
    /// family height and the two penetration names after it, reading the second array by index 0
    /// and 1.
    /// </summary>
    public static readonly string[] HeightNamesBeforeBuiltIn = { "Height" };
    public static readonly string[] HeightNamesAfterBuiltIn = { "Penetration Height", "PenetrationHeight" };

    /// <summary>
    /// Every other group returns false.
    /// </summary>
    public static bool SupportsBottomElevation(ParameterSyncRevitElementGroup group) =>
        group == ParameterSyncRevitElementGroup.MechanicalEquipment || group == ParameterSyncRevitElementGroup.GenericModel;

    /// <summary>Internal feet: sum(base elevation, elevation from level).</summary>
    public static double AbsoluteElevationInternal(double levelElevationInternal, double offsetInternal) =>
        levelElevationInternal + offsetInternal;

    /// <summary>Internal feet: sum(−(height/2), elevation from level) for centered solids.</summary>
    public static double BottomElevationFromLevelInternal(double offsetInternal, double heightInternal) =>
        offsetInternal - (heightInternal / 2d);

    /// <summary>
    /// Midpoints round away from zero, so 12.5 becomes 13 and -12.5 becomes -13, not the banker's
    /// 12 and -12.
    /// </summary>
    public static int RoundProjectLengthToInteger(double projectUnitValue) =>
        (int)Math.Round(projectUnitValue, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The first true flag wins: exact "Height", then the "FAMILY_HEIGHT_PARAM" token, then
    /// "Penetration Height", then "PenetrationHeight". When all four flags are false the result is
    /// null. For example, (false, true, true, false) returns "FAMILY_HEIGHT_PARAM".
    /// </summary>
    public static string? ResolveHeightSource(bool hasExactHeightName, bool hasFamilyHeightBuiltIn, bool hasPenetrationHeight, bool hasPenetrationHeightCamel)
    {
        if (hasExactHeightName)
            return HeightNamesBeforeBuiltIn[0];
        if (hasFamilyHeightBuiltIn)
            return "FAMILY_HEIGHT_PARAM";
        if (hasPenetrationHeight)
            return HeightNamesAfterBuiltIn[0];
        if (hasPenetrationHeightCamel)
            return HeightNamesAfterBuiltIn[1];
        return null;
    }

    public static CalculatedElevationReadKind ClassifyAbsoluteInputs(
        bool hasLevelParameter,
        bool hasOffsetParameter,
        bool levelValueReadable,
        bool offsetValueReadable)
    {
        // A missing parameter is checked before readability. A missing Level gives MissingInputs
        // even if the offset is also unreadable, while two present but unreadable values give
        // Blank.
        if (!hasLevelParameter || !hasOffsetParameter)
            return CalculatedElevationReadKind.MissingInputs;
        if (!levelValueReadable || !offsetValueReadable)
            return CalculatedElevationReadKind.Blank;
        return CalculatedElevationReadKind.Value;
    }

    /// <summary>
    /// Bottom elevation: missing Offset or Height means the inputs are missing; when both exist
    /// but either value cannot be read, the derived value is Blank.
    /// </summary>
    public static CalculatedElevationReadKind ClassifyBottomInputs(
        bool hasOffsetParameter,
        bool hasHeightParameter,
        bool offsetValueReadable,
        bool heightValueReadable)
    {
        if (!hasOffsetParameter || !hasHeightParameter)
            return CalculatedElevationReadKind.MissingInputs;
        if (!offsetValueReadable || !heightValueReadable)
            return CalculatedElevationReadKind.Blank;
        return CalculatedElevationReadKind.Value;
    }

    /// <summary>
    /// Keeps the base built-in id, GUID and element id as they are and changes only the kind, the
    /// "levelelev:" key prefix and the label suffix. A null display name joins as empty, giving " →
    /// Elevation".
    /// </summary>
    public static ParameterSyncParameterIdentity BuildLevelElevationIdentity(
        ParameterSyncParameterIdentity baseLevelIdentity,
        string? baseDisplayName)
    {
        return new ParameterSyncParameterIdentity(
            ParameterSyncParameterIdentityKind.LevelElevation,
            "levelelev:" + baseLevelIdentity.StableKey,
            baseLevelIdentity.BuiltInParameterId,
            baseLevelIdentity.SharedParameterGuid,
            baseLevelIdentity.ParameterElementIdValue,
            baseDisplayName + " → Elevation");
    }

    /// <summary>
    /// Same as the elevation lane but with kind LevelName, the "levelname:" prefix and a " → Name"
    /// suffix.
    /// </summary>
    public static ParameterSyncParameterIdentity BuildLevelNameIdentity(
        ParameterSyncParameterIdentity baseLevelIdentity,
        string? baseDisplayName)
    {
        return new ParameterSyncParameterIdentity(
            ParameterSyncParameterIdentityKind.LevelName,
            "levelname:" + baseLevelIdentity.StableKey,
            baseLevelIdentity.BuiltInParameterId,
            baseLevelIdentity.SharedParameterGuid,
            baseLevelIdentity.ParameterElementIdValue,
            baseDisplayName + " → Name");
    }

    /// <summary>
    /// Carries no built-in id, GUID or element id. The fixed stable key alone identifies this
    /// destination.
    /// </summary>
    public static ParameterSyncParameterIdentity BuildAbsoluteElevationIdentity() =>
        new(
            ParameterSyncParameterIdentityKind.AbsoluteElevation,
            AbsoluteElevationStableKey,
            null,
            null,
            null,
            "Absolute Elevation");

    public static ParameterSyncParameterIdentity BuildBottomElevationIdentity() =>
        new(
            ParameterSyncParameterIdentityKind.BottomElevation,
            BottomElevationStableKey,
            null,
            null,
            null,
            "Bottom Elevation from Level");

    /// <summary>Extract the base Level stable key from a synthetic lane (`levelelev:`, `levelname:`).</summary>
    public static string? TryGetBaseLevelStableKey(ParameterSyncParameterIdentity identity)
    {
        var prefix = identity.Kind switch
        {
            ParameterSyncParameterIdentityKind.LevelElevation => "levelelev:",
            ParameterSyncParameterIdentityKind.LevelName => "levelname:",
            _ => null
        };
        // Returns null for any kind other than the two Level lanes, or when the key lacks the
        // matching prefix. The comparison is ordinal, so it is exact and case-sensitive. For
        // example, "levelelev:abc" yields "abc".
        if (prefix is null || !identity.StableKey.StartsWith(prefix, StringComparison.Ordinal))
            return null;
        var candidate = identity.StableKey.Substring(prefix.Length);
        // A key that is only the prefix, or the prefix followed by spaces, leaves a blank
        // remainder and is reported as null.
        return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
    }

    public static ParameterSyncParameterValueSnapshot BuildBottomElevationIntegerSnapshot(
        int roundedProjectUnits,
        string? lengthDataTypeId = null,
        string? lengthUnitTypeId = null,
        string? unitDisplayLabel = null)
    {
        // Invariant culture keeps the text as plain digits with a leading minus, for example
        // "-1200", whatever the user's locale.
        var digits = roundedProjectUnits.ToString(CultureInfo.InvariantCulture);
        // Display text is built only for a non-blank label, and the label is trimmed first. For
        // example, 305 with " mm " gives "305 mm".
        string? display = string.IsNullOrWhiteSpace(unitDisplayLabel)
            ? null
            : digits + " " + unitDisplayLabel!.Trim();
        return new ParameterSyncParameterValueSnapshot(
            ParameterSyncParameterStorageKind.Integer,
            digits,
            IsBlank: false,
            display,
            roundedProjectUnits,
            null,
            null,
            lengthDataTypeId,
            roundedProjectUnits,
            lengthUnitTypeId);
    }

    /// <summary>
    /// The blank counterpart has empty text, IsBlank set to true and no numeric values, but it
    /// still carries the given length type ids.
    /// </summary>
    public static ParameterSyncParameterValueSnapshot BuildBlankBottomElevationIntegerSnapshot(
        string? lengthDataTypeId = null,
        string? lengthUnitTypeId = null)
        => new(
            ParameterSyncParameterStorageKind.Integer,
            string.Empty,
            IsBlank: true,
            null,
            null,
            null,
            null,
            lengthDataTypeId,
            null,
            lengthUnitTypeId);
}
