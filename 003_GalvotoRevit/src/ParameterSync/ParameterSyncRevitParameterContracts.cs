/*
 * Records here describe Revit parameters for syncing: element group options, a parameter identity,
 * a selectable parameter option and a captured value. ParameterSyncConnectorIdentities builds and
 * parses connector-value identities whose stable key has the form "connector:N:value". Any other
 * connector-property identity counts as retired. The option record maps identity kinds to picker
 * groups and marks the connector and calculated kinds as source-only.
 */
using System;

namespace Galvoto.Revit.ParameterSync;

internal static class ParameterSyncConnectorIdentities
{
    private const string KeyPrefix = "connector:";
    private const string ValueKey = "value";

    /// <summary>
    /// Builds a ConnectorProperty identity with null built-in id, shared GUID and element id. For
    /// example, connector 3 gives the key "connector:3:value" and the name "Connector 3 Value". The
    /// invariant culture keeps the key in the form TryParseValueIdentity reads back.
    /// </summary>
    public static ParameterSyncParameterIdentity BuildValueIdentity(int connectorNumber)
    {
        string number = connectorNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new ParameterSyncParameterIdentity(
            ParameterSyncParameterIdentityKind.ConnectorProperty,
            KeyPrefix + number + ":" + ValueKey,
            null,
            null,
            null,
            "Connector " + number + " Value");
    }

    public static bool TryParseValueIdentity(
        ParameterSyncParameterIdentity identity,
        out int connectorNumber)
    {
        // On every false return connectorNumber ends up 0, because only "0" parses yet fails the
        // >= 1 check.
        connectorNumber = 0;
        if (identity.Kind != ParameterSyncParameterIdentityKind.ConnectorProperty ||
            !identity.StableKey.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The suffix must split into exactly two parts with "value" second. NumberStyles.None
        // rejects signs, spaces and separators, and overflow fails the parse. For example,
        // "connector:02:value" yields 2 and "connector:0:value" is rejected.
        string suffix = identity.StableKey[KeyPrefix.Length..];
        string[] parts = suffix.Split(':');
        return parts.Length == 2 &&
            parts[1] == ValueKey &&
            int.TryParse(
                parts[0],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out connectorNumber) &&
            connectorNumber >= 1;
    }

    /// <summary>
    /// A connector-property key that does not parse, such as "connector:3:flow", is retired, while
    /// identities of other kinds never are.
    /// </summary>
    public static bool IsRetired(ParameterSyncParameterIdentity identity)
    {
        return identity.Kind == ParameterSyncParameterIdentityKind.ConnectorProperty &&
            !TryParseValueIdentity(identity, out _);
    }
}

public sealed record ParameterSyncRevitElementGroupOption(
    ParameterSyncRevitElementGroup Group,
    string DisplayName);

public sealed record ParameterSyncParameterIdentity(
    ParameterSyncParameterIdentityKind Kind,
    string StableKey,
    int? BuiltInParameterId,
    Guid? SharedParameterGuid,
    long? ParameterElementIdValue,
    string DefinitionName);

public sealed record ParameterSyncParameterOption(
    ParameterSyncParameterIdentity Identity,
    string DisplayName,
    string FullDisplayName,
    bool IsShared,
    bool IsWritable,
    string? Description = null)
{
    /// <summary>
    /// The "Calculated values" kinds here are the same four that IsCalculatedSourceKind checks.
    /// </summary>
    public string SourcePickerGroup => Identity.Kind switch
    {
        ParameterSyncParameterIdentityKind.FabricationDimension => "Fabrication dimensions",
        ParameterSyncParameterIdentityKind.ConnectorProperty => "Connector properties",
        ParameterSyncParameterIdentityKind.LevelElevation or
        ParameterSyncParameterIdentityKind.LevelName or
        ParameterSyncParameterIdentityKind.AbsoluteElevation or
        ParameterSyncParameterIdentityKind.BottomElevation => "Calculated values",
        _ => "Other parameters"
    };

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    public static bool IsCalculatedSourceKind(ParameterSyncParameterIdentityKind kind)
    {
        return kind is ParameterSyncParameterIdentityKind.LevelElevation or
            ParameterSyncParameterIdentityKind.LevelName or
            ParameterSyncParameterIdentityKind.AbsoluteElevation or
            ParameterSyncParameterIdentityKind.BottomElevation;
    }

    public static bool IsSourceOnlyKind(ParameterSyncParameterIdentityKind kind)
    {
        return kind == ParameterSyncParameterIdentityKind.ConnectorProperty ||
            IsCalculatedSourceKind(kind);
    }
}

/// <summary>
/// The trailing optional members default to null, so callers may omit them.
/// </summary>
public sealed record ParameterSyncParameterValueSnapshot(
    ParameterSyncParameterStorageKind StorageKind,
    string CanonicalText,
    bool IsBlank,
    string? StringValue,
    int? IntegerValue,
    double? DoubleValue,
    long? ElementIdValue,
    string? DoubleDataTypeId = null,
    double? NumericValue = null,
    string? DoubleUnitTypeId = null);
