using System.Linq;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Converts between the persisted legacy two-combo settings shape and the new explicit
/// <see cref="ParameterSyncScopeSelection"/>. On read, the scope resolution is ordered:
/// primary+secondaries is checked first and returned as-is if present; otherwise an empty family is
/// rejected (null), All-Types is kept directly except for fabrication ductwork, and the
/// legacy two-combo shape is projected onto the scope axes.
/// </summary>
internal static class ParameterSyncSettingsMigration
{
    /// <summary>
    /// Resolves the <see cref="ParameterSyncScopeSelection"/> stored by a section setting.
    /// Priority: primary+secondaries wins over the two-combo family/type pair; a legacy pair that
    /// cannot be projected to a valid scope yields null.
    /// </summary>
    public static ParameterSyncScopeSelection? ReadScope(ParameterSyncSectionSetting setting)
    {
        if (!string.IsNullOrEmpty(setting.PrimaryKey))
        {
            if (setting.AllSecondaries)
            {
                return new ParameterSyncScopeSelection(
                    setting.RevitGroup,
                    setting.PrimaryKey!,
                    new ParameterSyncSecondaryScope.All());
            }

            // Null or empty secondary keys are dropped. If none remain, the scope is rejected
            // rather than falling back to the legacy family/type fields.
            var chosen = (setting.ChosenSecondaries ?? Array.Empty<string>()).Where(key => !string.IsNullOrEmpty(key)).ToArray();
            return chosen.Length > 0
                ? new ParameterSyncScopeSelection(setting.RevitGroup, setting.PrimaryKey!, new ParameterSyncSecondaryScope.Chosen(chosen))
                : null;
        }

        // Reached only when there is no primary key. A legacy setting with no family has nothing
        // to project.
        if (string.IsNullOrEmpty(setting.FamilyName))
        {
            return null;
        }

        // All-Types on any group except fabrication ductwork resurrects the legacy All-Types shape directly.
        // Fabrication ductwork deliberately falls through to projection below.
        if (setting.IsAllTypes && setting.RevitGroup != ParameterSyncRevitElementGroup.FabricationDuctwork)
        {
            return new ParameterSyncScopeSelection(setting.RevitGroup, setting.FamilyName, new ParameterSyncSecondaryScope.All());
        }

        // Fabrication ductwork with All-Types also arrives here, so its type name is projected
        // instead of becoming an All scope.
        var projected = ParameterSyncScopeAxes.Project(setting.RevitGroup, setting.FamilyName, setting.TypeName);

        // A successful projection yields one secondary key, which becomes a one-item Chosen scope.
        // A failed projection rejects the setting.
        return projected is var (primary, secondaries)
            ? new ParameterSyncScopeSelection(setting.RevitGroup, primary, new ParameterSyncSecondaryScope.Chosen([secondaries]))
            : null;
    }

    /// <summary>
    /// Converts the new <see cref="ParameterSyncScopeSelection"/> into the persisted section setting.
    /// The legacy two-combo family/type fields are written as unspecified; only primary + secondaries are
    /// persisted.
    /// </summary>
    public static ParameterSyncSectionSetting WriteScope(ParameterSyncScopeSelection scope, IReadOnlyList<ParameterSyncParameterMappingSetting> mappings)
    {
        var revitGroup = scope.RevitGroup;
        const bool defaultIsAllTypes = false;
        IReadOnlyList<ParameterSyncParameterMappingSetting> parameterMappings = mappings;
        var primaryKey = scope.PrimaryKey;
        // For an All scope, chosen is null, so ChosenSecondaries is persisted as null and
        // ReadScope takes the AllSecondaries branch instead.
        var allSecondaries = scope.Secondary is ParameterSyncSecondaryScope.All;
        var chosen = scope.Secondary as ParameterSyncSecondaryScope.Chosen;

        return new ParameterSyncSectionSetting(
            revitGroup,
            null, // FamilyName: legacy shape written unspecified; the new primary+secondaries shape is what callers read.
            null, // TypeName: same.
            defaultIsAllTypes,
            parameterMappings,
            primaryKey,
            allSecondaries,
            chosen?.Keys);
    }
}
