/*
 * Assembles the default trigger rules in this order: flex duct, flex connector, damper, air
 * terminal, mechanical equipment, generic model, pipe, pipe accessory and duct fitting. Build
 * creates fresh rule instances on each call and returns 46 of them as a read-only list. Damper and
 * duct fitting rules are generated from tables of content type and rule name, once per element
 * group. This gives the plain groups and their fabrication counterparts the same content.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Rules.DefaultBundle.AirTerminal;
using Galvoto.Compute.Rules.DefaultBundle.DuctAccessory;
using Galvoto.Compute.Rules.DefaultBundle.DuctFitting;
using Galvoto.Compute.Rules.DefaultBundle.FlexDuct;
using Galvoto.Compute.Rules.DefaultBundle.GenericModel;
using Galvoto.Compute.Rules.DefaultBundle.MechanicalEquipment;
using Galvoto.Compute.Rules.DefaultBundle.Pipe;
using Galvoto.Compute.Rules.DefaultBundle.PipeAccessory;

namespace Galvoto.Compute.Rules.DefaultBundle;

internal static class DefaultBundleRules
{
    /// <summary>
    /// Both fitting groups receive the same ten duct fitting rules, so adding a group here adds ten
    /// more.
    /// </summary>
    private static readonly ElementGroup[] DuctFittingGroups =
    {
        ElementGroup.DuctFitting,
        ElementGroup.FabricationDuctFitting,
    };

    internal static IReadOnlyList<ITriggerRule> Build()
    {
        // Flex connector size and identifier rules are registered once per accessory group, plain
        // and fabrication, because each instance holds a single target group.
        var rules = new List<ITriggerRule>
        {
            new FlexDuctSizeSemanticRule(),
            new FlexDuctSystemAbbreviationIdentityRule(),
            new FlexDuctLengthIdentityRule(),
            new DuctAccessoryFlexConnectorSizeRule(ElementGroup.DuctAccessory),
            new DuctAccessoryFlexConnectorIdentifierRule(ElementGroup.DuctAccessory),
            new DuctAccessoryFlexConnectorSizeRule(ElementGroup.FabricationDuctAccessory),
            new DuctAccessoryFlexConnectorIdentifierRule(ElementGroup.FabricationDuctAccessory),
        };

        // Four damper rules per group, eight in total, follow the flex connector rules.
        rules.AddRange(BuildDamperRules(ElementGroup.DuctAccessory));
        rules.AddRange(BuildDamperRules(ElementGroup.FabricationDuctAccessory));
        rules.Add(new AirTerminalSystemNameIdentityRule());
        rules.Add(new AirTerminalTypeIdentityRule());
        rules.Add(new AirTerminalAirflowIdentityRule());
        rules.Add(new MechanicalEquipmentContentIdentityRule(ContentType.Identifier, "MechanicalEquipmentIdentifierIdentityRule"));
        rules.Add(new MechanicalEquipmentContentIdentityRule(ContentType.ModelType, "MechanicalEquipmentModelTypeIdentityRule"));
        rules.Add(new GenericModelContentIdentityRule(ContentType.Identifier, "GenericModelIdentifierIdentityRule"));
        rules.Add(new GenericModelContentIdentityRule(ContentType.ModelType, "GenericModelModelTypeIdentityRule"));
        rules.Add(new PipeContentIdentityRule(ContentType.Size, "PipeSizeIdentityRule"));
        rules.Add(new PipeContentIdentityRule(ContentType.SystemAbbreviation, "PipeSystemAbbreviationIdentityRule"));
        rules.Add(new PipeContentIdentityRule(ContentType.Elevation, "PipeElevationIdentityRule"));
        rules.Add(new PipeAccessoryContentIdentityRule(ContentType.Identifier, "PipeAccessoryIdentifierIdentityRule"));
        rules.AddRange(BuildDuctFittingRules());

        // AsReadOnly wraps the list without copying, so callers cannot add or remove rules through
        // the result.
        return rules.AsReadOnly();
    }

    /// <summary>
    /// The tuple array pairs each damper content type with its rule name. The cast makes ToArray
    /// yield ITriggerRule[], and the lambda captures group, so every rule from one call targets the
    /// same group. Rule names carry no group, so both groups' damper rules share names.
    /// </summary>
    private static IReadOnlyList<ITriggerRule> BuildDamperRules(ElementGroup group) =>
        new (ContentType Content, string RuleName)[]
        {
            (ContentType.DamperPosition, "DamperPositionIdentityRule"),
            (ContentType.FireRating, "DamperFireRatingIdentityRule"),
            (ContentType.Identifier, "DamperIdentifierIdentityRule"),
            (ContentType.ModelType, "DamperModelTypeIdentityRule"),
        }
        .Select(rule => (ITriggerRule)new DuctAccessoryDamperContentIdentityRule(rule.Content, rule.RuleName, group))
        .ToArray();

    private static IReadOnlyList<ITriggerRule> BuildDuctFittingRules()
    {
        var definitions = new (ContentType Content, string RuleName)[]
        {
            (ContentType.Angle, "DuctFittingAngleIdentityRule"),
            (ContentType.BendRadius, "DuctFittingBendRadiusIdentityRule"),
            (ContentType.Number, "DuctFittingNumberIdentityRule"),
            (ContentType.Throat, "DuctFittingThroatIdentityRule"),
            (ContentType.ShoulderLength, "DuctFittingShoulderLengthIdentityRule"),
            (ContentType.TopExtension, "DuctFittingTopExtensionIdentityRule"),
            (ContentType.BottomExtension, "DuctFittingBottomExtensionIdentityRule"),
            (ContentType.Length, "DuctFittingLengthIdentityRule"),
            (ContentType.Identifier, "DuctFittingIdentifierIdentityRule"),
            (ContentType.TransitionType, "DuctFittingTransitionTypeIdentityRule"),
        };

        // Capacity is 2 groups times 10 definitions, which is 20 rules. The outer loop runs over
        // groups, so all ten DuctFitting rules come before the ten FabricationDuctFitting ones.
        var rules = new List<ITriggerRule>(DuctFittingGroups.Length * definitions.Length);
        foreach (var group in DuctFittingGroups)
        {
            foreach (var (content, ruleName) in definitions)
            {
                rules.Add(new DuctFittingContentIdentityRule(group, content, ruleName));
            }
        }

        return rules;
    }
}
