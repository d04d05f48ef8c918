/*
 * Supplies the fixed list of element groups offered for parameter sync, each paired with its
 * display name, and builds the readable labels for sections and scope selections. A scope label is
 * the primary key followed by either the chosen secondary keys or an "all … in view" phrase.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Adapters.Families;

namespace Galvoto.Revit.ParameterSync;

internal sealed record ParameterSyncSectionClaim(
    Guid SectionId,
    int SectionNumber,
    IReadOnlyList<ParameterSyncScopeMember> Members,
    IReadOnlyList<string> TargetStableKeys);

internal static class ParameterSyncModel
{
    /// <summary>
    /// The order of this list is the order in which the catalog service returns the groups.
    /// </summary>
    public static readonly IReadOnlyList<ParameterSyncRevitElementGroupOption> RevitGroups =
    [
        new(ParameterSyncRevitElementGroup.Duct, "Duct"),
        new(ParameterSyncRevitElementGroup.FabricationDuctwork, "Fabrication Ductwork"),
        new(ParameterSyncRevitElementGroup.FlexDuct, "Flex Duct"),
        new(ParameterSyncRevitElementGroup.DuctFitting, "Duct Fitting"),
        new(ParameterSyncRevitElementGroup.DuctAccessory, "Duct Accessory"),
        new(ParameterSyncRevitElementGroup.AirTerminal, "Air Terminal"),
        new(ParameterSyncRevitElementGroup.MechanicalEquipment, "Mechanical Equipment"),
        new(ParameterSyncRevitElementGroup.GenericModel, "Generic Model"),
        new(ParameterSyncRevitElementGroup.DuctInsulation, "Duct Insulation"),
        new(ParameterSyncRevitElementGroup.Pipe, "Pipe"),
        new(ParameterSyncRevitElementGroup.PipeFitting, "Pipe Fitting"),
        new(ParameterSyncRevitElementGroup.PipeAccessory, "Pipe Accessory"),
        new(ParameterSyncRevitElementGroup.PipeInsulation, "Pipe Insulation")
    ];

    public static string FormatSectionLabel(ParameterSyncSectionDefinition section)
    {
        // A section without a scope gets the generic text "selected section" rather than a label
        // built from keys.
        return section.Scope is null
            ? "selected section"
            : FormatScopeLabel(section.Scope);
    }

    public static string FormatScopeLabel(ParameterSyncScopeSelection scope)
    {
        // With primary key "A" and chosen keys "x" and "y", the label is "A / x, y". Any secondary
        // scope that is not a chosen list uses the lowercased second label of the group's scope
        // axes, inside "all … in view".
        var secondary = scope.Secondary is ParameterSyncSecondaryScope.Chosen chosen
            ? string.Join(", ", chosen.Keys)
            : "all " + ParameterSyncScopeAxes.Labels(scope.RevitGroup).Item2.ToLowerInvariant() + " in view";
        return scope.PrimaryKey + " / " + secondary;
    }
}
