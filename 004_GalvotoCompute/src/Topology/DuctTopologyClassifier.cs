/*
 * Gives each duct topology node a role, a basis and a reason text. Fabrication nodes are judged by
 * their fabrication flags and physical connector count, checked in a fixed order where the first
 * match wins. Other nodes are judged first by element group and then by the Revit PartType name.
 * The name is matched case-insensitively against fixed tap, splitter, inline-bridge and barrier
 * lists, and a connector-count fallback applies when nothing matches. Every result is built by
 * Classification, which copies the node's element id alongside the chosen values.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using System;
using System.Linq;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Kind-driven role classifier with Phase A richer standard-duct table.
/// </summary>
public sealed class DuctTopologyClassifier : IDuctTopologyClassifier
{
    /// <inheritdoc />
    public DuctTopologyClassification Classify(DuctTopologyInputNode node)
    {
        Guard.ThrowIfNull(node);
        // Source kind is checked before element group, so a fabrication node never reaches the
        // standard group or PartType rules.
        if (node.SourceKind == DuctSourceKind.Fabrication)
        {
            return ClassifyFabrication(node);
        }

        return ClassifyStandard(node);
    }

    private static DuctTopologyClassification ClassifyStandard(DuctTopologyInputNode node)
    {
        // Standard duct segments become RunDuct without consulting any signals, and Fallback is
        // recorded as their basis.
        if (node.ElementGroup == ElementGroup.Duct)
        {
            return Classification(
                node,
                DuctTopologyRole.RunDuct,
                DuctTopologyClassificationBasis.Fallback,
                "Standard duct segment.");
        }

        if (node.ElementGroup == ElementGroup.DuctAccessory)
        {
            // Only exactly two physical connectors counts as continuity, so an accessory with one,
            // three or zero connectors is a Barrier.
            if (node.ClassificationSignals.PhysicalConnectorCount == 2)
            {
                return Classification(
                    node,
                    DuctTopologyRole.InlineBridge,
                    DuctTopologyClassificationBasis.AccessoryConnectorCount,
                    "Duct accessory with two physical connectors preserves continuity.");
            }

            return Classification(
                node,
                DuctTopologyRole.Barrier,
                DuctTopologyClassificationBasis.AccessoryConnectorCount,
                "Duct accessory does not expose exactly two physical connectors.");
        }

        string? partType = node.ClassificationSignals.RevitPartType;
        // A null, empty or whitespace PartType stops classification here as a Barrier with basis
        // Unknown, before any table lookup.
        if (string.IsNullOrWhiteSpace(partType))
        {
            return Classification(
                node,
                DuctTopologyRole.Barrier,
                DuctTopologyClassificationBasis.Unknown,
                "Standard non-duct node has no Revit PartType signal.");
        }

        // The four name lists share no entries, so the order of these checks does not change the
        // outcome. A match must be the whole name: "tee" matches the splitter list, but
        // "TeeFitting" does not.
        if (IsStandardTap(partType))
        {
            return Classification(node, DuctTopologyRole.TapBranch, DuctTopologyClassificationBasis.RevitPartType, $"PartType={partType}.");
        }

        if (IsStandardSplitter(partType))
        {
            return Classification(node, DuctTopologyRole.Splitter, DuctTopologyClassificationBasis.RevitPartType, $"PartType={partType}.");
        }

        if (IsStandardInlineBridge(partType))
        {
            return Classification(node, DuctTopologyRole.InlineBridge, DuctTopologyClassificationBasis.RevitPartType, $"PartType={partType}.");
        }

        if (IsStandardBarrier(partType))
        {
            return Classification(node, DuctTopologyRole.Barrier, DuctTopologyClassificationBasis.RevitPartType, $"PartType={partType}.");
        }

        // An unrecognised PartType with two connectors is treated as an InlineBridge. With any
        // other count, for example three, it is a Barrier rather than a Splitter.
        return Classification(
            node,
            node.ClassificationSignals.PhysicalConnectorCount == 2 ? DuctTopologyRole.InlineBridge : DuctTopologyRole.Barrier,
            DuctTopologyClassificationBasis.Fallback,
            $"Unmapped PartType={partType}; used connector-count fallback.");
    }

    private static DuctTopologyClassification ClassifyFabrication(DuctTopologyInputNode node)
    {
        DuctTopologyClassificationSignals signals = node.ClassificationSignals;

        // Only an explicit true passes. A false or unset flag moves on to the next check, so a
        // part flagged both straight and tap becomes RunDuct.
        if (signals.IsFabricationStraight == true)
        {
            return Classification(
                node,
                DuctTopologyRole.RunDuct,
                DuctTopologyClassificationBasis.FabricationFlag,
                "Fabrication IsAStraight=true.");
        }

        if (signals.IsFabricationTap == true)
        {
            return Classification(
                node,
                DuctTopologyRole.TapBranch,
                DuctTopologyClassificationBasis.FabricationFlag,
                "Fabrication IsATap=true.");
        }

        // A bought-out part with three or more connectors skips this branch and becomes a Splitter
        // below. A bought-out part with one connector becomes a Barrier.
        if (signals.IsFabricationBoughtOut == true && signals.PhysicalConnectorCount == 2)
        {
            return Classification(
                node,
                DuctTopologyRole.InlineBridge,
                DuctTopologyClassificationBasis.FabricationFlag,
                "Fabrication bought-out two-connector part preserves continuity.");
        }

        // The count thresholds run from highest to lowest: three or more gives Splitter, exactly
        // two gives InlineBridge, and anything fewer gives Barrier.
        if (signals.PhysicalConnectorCount >= 3)
        {
            return Classification(
                node,
                DuctTopologyRole.Splitter,
                DuctTopologyClassificationBasis.ConnectorTopology,
                $"Fabrication non-straight non-tap with {signals.PhysicalConnectorCount} physical connectors.");
        }

        if (signals.PhysicalConnectorCount == 2)
        {
            return Classification(
                node,
                DuctTopologyRole.InlineBridge,
                DuctTopologyClassificationBasis.ConnectorTopology,
                "Fabrication non-straight non-tap with two physical connectors.");
        }

        // Reached only when the count is below two, for example a single-connector end piece.
        return Classification(
            node,
            DuctTopologyRole.Barrier,
            DuctTopologyClassificationBasis.ConnectorTopology,
            "Fabrication node has insufficient usable connectors.");
    }

    private static DuctTopologyClassification Classification(
        DuctTopologyInputNode node,
        DuctTopologyRole role,
        DuctTopologyClassificationBasis basis,
        string reason)
        => new()
        {
            ElementId = node.ElementId,
            Role = role,
            Basis = basis,
            Reason = reason,
        };

    private static bool IsStandardTap(string partType)
        => EqualsAny(
            partType,
            "TapAdjustable",
            "TapPerpendicular",
            "SpudAdjustable",
            "SpudPerpendicular");

    private static bool IsStandardSplitter(string partType)
        => EqualsAny(
            partType,
            "Tee",
            "LateralTee",
            "Wye",
            "Pants",
            "Cross",
            "LateralCross");

    private static bool IsStandardInlineBridge(string partType)
        => EqualsAny(
            partType,
            "Transition",
            "Elbow",
            "Offset",
            "Union",
            "Damper");

    private static bool IsStandardBarrier(string partType)
        => EqualsAny(partType, "Cap", "EndCap");

    /// <summary>
    /// Compares with ordinal case-insensitive equality, so culture settings do not affect matching.
    /// </summary>
    private static bool EqualsAny(string value, params string[] candidates)
        => candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
}
