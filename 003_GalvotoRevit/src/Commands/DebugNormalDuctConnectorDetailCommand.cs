/*
 * Reads the connectors of the selected or picked duct elements and writes a plain-text report,
 * with lengths converted from Revit feet to millimeters. For each element it prints category,
 * family, type, fitting part type, a classification hint, the location, and every End, Curve or
 * Physical connector with its size, origin, outward direction and connected peers. Work runs
 * inside a Revit context scope taken from the service provider. Nearly every Revit property read
 * goes through a Safe* helper, so a failing read prints a placeholder or error text instead of
 * ending the report. The full report is saved to a log file, and a truncated copy is shown in a
 * dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Galvoto.Compute.Logging;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Developer diagnostic: select normal ducts, fittings and accessories and export their connector geometry.
    /// Values are in millimeters.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DebugNormalDuctConnectorDetailCommand : IExternalCommand
    {
        /// <summary>
        /// Revit stores lengths in decimal feet, and 1 ft is exactly 304.8 mm, so a width of 2.0 ft
        /// prints as 609.6.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// A cancelled pick returns Cancelled. Any other exception is logged, copied into message,
        /// shown in a dialog, and returns Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var provider = GalvotoApplication.EnsureServices();
                var contextScopeFactory = provider.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor = provider.GetRequiredService<IRevitContextAccessor>();

                // The context is read inside this using block, so the accessor returns the context
                // built from this command's application while the scope is open.
                using (contextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    var context = contextAccessor.GetRequiredContext();
                    var doc = context.Document ?? throw new InvalidOperationException(
                        "DebugNormalDuctConnectorDetailCommand: no active document.");
                    var uidoc = context.UiDocument ?? throw new InvalidOperationException("No active UI document.");

                    // A preselection takes priority; the pick prompt appears only when nothing is
                    // selected.
                    var selected = uidoc.Selection.GetElementIds().ToList();
                    ICollection<ElementId> ids;
                    if (selected.Count > 0)
                    {
                        ids = selected;
                    }
                    else
                    {
                        try
                        {
                            ids = uidoc.Selection
                                .PickObjects(ObjectType.Element,
                                    "Select normal ducts/fittings/accessories to inspect connector data, then click Finish.")
                                .Select(r => r.ElementId)
                                .ToList();
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // Pressing Esc during picking ends the command without writing a
                            // report.
                            return Result.Cancelled;
                        }
                    }

                    // Finishing the pick with nothing chosen lands here, so no empty report is
                    // written.
                    if (ids.Count == 0)
                    {
                        TaskDialog.Show("Galvoto Debug Normal Duct Connector Detail", "No elements selected.");
                        return Result.Cancelled;
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine("=== GALVOTO NORMAL DUCT CONNECTOR DETAIL ===");
                    sb.AppendLine($"Exported at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}  Document: {doc.Title}");
                    sb.AppendLine("Points in mm. dir = connector BasisZ (points out of the element). Only physical connectors are listed.");
                    sb.AppendLine();

                    // Elements are ordered by id value so the report does not depend on selection
                    // order.
                    foreach (var id in ids.OrderBy(id => id.GetIdValue()))
                    {
                        var element = doc.GetElement(id);
                        // Ids that no longer resolve are skipped without output, but they are
                        // still counted in the "element(s) written" figure of the dialog.
                        if (element == null) continue;

                        // The connector set is null when the element is neither an MEPCurve nor a
                        // FamilyInstance with an MEPModel, or when a read throws; AppendElement
                        // reports that case as "no ConnectorManager".
                        var connectors = TryGetConnectors(TryGetConnectorManager(element));
                        AppendElement(sb, doc, element, connectors);
                        sb.AppendLine();
                    }

                    var report = sb.ToString();
                    // A null result means the write failed and was logged; the dialog then shows a
                    // placeholder instead of a path.
                    var written = WriteReport(report);

                    // Only the first 800 characters appear in the dialog; the file holds the whole
                    // report.
                    TaskDialog.Show(
                        "Galvoto Debug Normal Duct Connector Detail",
                        $"{ids.Count} element(s) written to:\n{written ?? "<file write failed; see Galvoto log>"}\n\n" +
                        (report.Length > 800 ? report.Substring(0, 800) + "\n... [truncated for dialog]" : report));

                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Logger.Error("Debug Normal Duct Connector Detail: " + ex.Message);
                message = "Debug Normal Duct Connector Detail failed: " + ex.Message;
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The "??" fallbacks apply only when a lambda returns null, because the string SafeRead
        /// returns error text when it throws. Elements that are not family instances, such as
        /// ducts, show their CLR type name as the family.
        /// </summary>
        private static void AppendElement(StringBuilder sb, Document doc, Element element, ConnectorSet connectors)
        {
            var fi = element as FamilyInstance;
            var fitting = fi?.MEPModel as MechanicalFitting;
            var partType = fitting != null
                ? (SafeRead(() => fitting.PartType.ToString()) ?? "<error>")
                : "<not MechanicalFitting>";

            sb.AppendLine($"ELEMENT {element.Id.GetIdValue()}  {SafeRead(() => element.Category?.Name) ?? "<no category>"}  " +
                          $"Family: {SafeRead(() => fi?.Symbol?.Family?.Name) ?? SafeRead(() => element.GetType().Name)}  " +
                          $"Type: {SafeRead(() => SafeReadElementType(doc, element)?.Name) ?? "<null>"}");
            sb.AppendLine($"  PartType: {partType}  Hint: {ClassifyForDebug(element, connectors)}");
            sb.AppendLine($"  Location: {SafeRead(() => FormatLocation(element.Location))}");

            if (connectors == null)
            {
                sb.AppendLine("  Connectors: no ConnectorManager");
                return;
            }

            var list = connectors.Cast<Connector>().ToList();
            // Logical and other non-topology connectors are left out of the listing but still
            // counted in the total.
            var physicalList = list.Where(connector => IsPhysicalTopologyConnector(SafeReadConnectorType(connector))).ToList();
            // The connected count covers physical connectors only; an IsConnected read that throws
            // counts as not connected.
            sb.AppendLine($"  Connectors: {physicalList.Count} physical, {physicalList.Count(connector => SafeReadBool(() => connector.IsConnected))} connected ({list.Count} total)");

            foreach (var c in physicalList)
            {
                sb.AppendLine($"    c#{SafeRead(() => c.Id.ToString())} {SafeRead(() => c.ConnectorType.ToString())} {FormatConnectorSize(c)}  origin {SafeRead(() => FormatMm(c.Origin))}  " +
                              $"dir {SafeRead(() => FormatXyz(c.CoordinateSystem.BasisZ))}  -> {FormatConnectedTo(element, c)}");
            }
        }

        /// <summary>
        /// Lists the owners of the physical connectors this connector refers to, formatted as "id
        /// category" plus "/PartType" for mechanical fittings. Refs owned by the inspected element
        /// itself are skipped. If every ref is filtered out, the result is "connected (no physical
        /// owner)". An exception during enumeration discards any peers already collected and
        /// returns the error message.
        /// </summary>
        private static string FormatConnectedTo(Element element, Connector connector)
        {
            if (!SafeReadBool(() => connector.IsConnected))
            {
                return "unconnected";
            }

            try
            {
                var peers = new List<string>();
                foreach (Connector peer in connector.AllRefs)
                {
                    var owner = peer.Owner;
                    if (owner == null || owner.Id == element.Id || !IsPhysicalTopologyConnector(SafeReadConnectorType(peer)))
                    {
                        continue;
                    }

                    var partTypeName = SafeRead(() => (owner as FamilyInstance)?.MEPModel is MechanicalFitting f ? f.PartType.ToString() : null);
                    var categoryName = SafeRead(() => owner.Category?.Name);
                    peers.Add($"{owner.Id.GetIdValue()} {categoryName ?? "<no category>"}{(partTypeName != null ? "/" + partTypeName : string.Empty)}");
                }

                return peers.Count == 0 ? "connected (no physical owner)" : string.Join(", ", peers);
            }
            catch (Exception ex)
            {
                return "error reading AllRefs: " + ex.Message;
            }
        }

        /// <summary>
        /// Produces a report-only label. Ducts are checked first. Elements that are not mechanical
        /// fittings are labelled by their count of physical connectors. Fittings are labelled by
        /// PartType, and part types not listed fall back to the same count rule. An accessory with
        /// two End connectors, for example, becomes InlineBridgeCandidateByConnectorCount, while
        /// one with three becomes BarrierOrUnsupportedCandidate.
        /// </summary>
        private static string ClassifyForDebug(Element element, ConnectorSet connectors)
        {
            if (element is Duct)
            {
                return "RunDuctCandidate";
            }

            if (!(element is FamilyInstance fi) || !(fi.MEPModel is MechanicalFitting fitting))
            {
                return CountPhysicalConnectors(connectors) == 2
                    ? "InlineBridgeCandidateByConnectorCount"
                    : "BarrierOrUnsupportedCandidate";
            }

            switch (fitting.PartType)
            {
                case PartType.TapPerpendicular:
                case PartType.TapAdjustable:
                case PartType.SpudPerpendicular:
                case PartType.SpudAdjustable:
                    return "TapBranchCandidate";

                case PartType.Tee:
                case PartType.Cross:
                case PartType.Wye:
                case PartType.LateralTee:
                case PartType.LateralCross:
                case PartType.Pants:
                    return "SplitterCandidate";

                case PartType.Elbow:
                case PartType.Transition:
                case PartType.Offset:
                case PartType.Union:
                case PartType.ValveBreaksInto:
                    return "InlineBridgeCandidate";

                case PartType.Cap:
                case PartType.Damper:
                    return "BarrierCandidate";

                default:
                    return CountPhysicalConnectors(connectors) == 2
                        ? "InlineBridgeCandidateByConnectorCount"
                        : "BarrierOrUnsupportedCandidate";
            }
        }

        /// <summary>
        /// A null set counts as zero, so elements without connectors are labelled
        /// BarrierOrUnsupportedCandidate.
        /// </summary>
        private static int CountPhysicalConnectors(ConnectorSet? connectors)
        {
            return connectors == null
                ? 0
                : connectors.Cast<Connector>().Count(connector => IsPhysicalTopologyConnector(SafeReadConnectorType(connector)));
        }

        /// <summary>
        /// The MEPCurve case covers ducts. A FamilyInstance without an MEPModel yields null through
        /// "?.", and any thrown exception also yields null.
        /// </summary>
        private static ConnectorManager? TryGetConnectorManager(Element element)
        {
            try
            {
                return element switch
                {
                    MEPCurve mep => mep.ConnectorManager,
                    FamilyInstance fi => fi.MEPModel?.ConnectorManager,
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        private static ConnectorSet? TryGetConnectors(ConnectorManager? manager)
        {
            if (manager == null)
            {
                return null;
            }

            try
            {
                return manager.Connectors;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null both when the read throws and when the type id does not resolve to an
        /// ElementType.
        /// </summary>
        private static ElementType? SafeReadElementType(Document doc, Element element)
        {
            try
            {
                return doc.GetElement(element.GetTypeId()) as ElementType;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null type from a failed read returns false, so unreadable connectors are treated as
        /// non-physical everywhere they are counted or listed.
        /// </summary>
        private static bool IsPhysicalTopologyConnector(ConnectorType? connectorType)
        {
            return connectorType is ConnectorType.End or ConnectorType.Curve or ConnectorType.Physical;
        }

        private static ConnectorType? SafeReadConnectorType(Connector connector)
        {
            try
            {
                return connector.ConnectorType;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures map to false, so in practice an unreadable flag reads as "not connected".
        /// </summary>
        private static bool SafeReadBool(Func<bool> action)
        {
            try
            {
                return action();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The shape is matched by its enum name. If reading Shape throws, the error text matches
        /// no case and "&lt;unknown&gt;" is printed. A rectangular connector of 1.0 by 0.5 ft
        /// prints as "304.8x152.4".
        /// </summary>
        private static string FormatConnectorSize(Connector connector)
        {
            var shape = SafeRead(() => connector.Shape.ToString()) ?? "<unknown>";
            return shape switch
            {
                "Rectangular" or "Oval" =>
                    $"{SafeRead(() => $"{connector.Width * MmPerFoot:F1}")}x{SafeRead(() => $"{connector.Height * MmPerFoot:F1}")}",
                "Round" => $"D{FormatConnectorDiameter(connector)}",
                _ => "<unknown>"
            };
        }

        /// <summary>
        /// Diameter is the radius times 2 times 304.8, so a radius of 0.25 ft prints as 152.4. A
        /// radius read that throws prints "&lt;not round&gt;".
        /// </summary>
        private static string FormatConnectorDiameter(Connector connector)
        {
            var radius = SafeRead(() => connector.Radius);
            return radius.HasValue ? $"{radius.Value * 2.0 * MmPerFoot:F1}" : "<not round>";
        }

        /// <summary>
        /// Curve endpoints and length are printed in mm. Point rotation is converted from radians
        /// to degrees, so π/2 prints as 90.0 deg. Any other Location subtype prints only its type
        /// name.
        /// </summary>
        private static string FormatLocation(Location? location)
        {
            return location switch
            {
                LocationCurve curve => $"Curve {FormatMm(curve.Curve.GetEndPoint(0))} -> {FormatMm(curve.Curve.GetEndPoint(1))} length {curve.Curve.Length * MmPerFoot:F1}",
                LocationPoint point => $"Point {FormatMm(point.Point)} rotation {point.Rotation * 180.0 / Math.PI:F1} deg",
                null => "<null>",
                _ => location.GetType().Name
            };
        }

        /// <summary>
        /// Direction vectors are unitless, so there is no mm conversion; four decimals keep small
        /// components of near-axis directions visible.
        /// </summary>
        private static string FormatXyz(XYZ? value)
        {
            return value == null ? "null" : $"({value.X:F4}, {value.Y:F4}, {value.Z:F4})";
        }

        private static string FormatMm(XYZ? value)
        {
            return value == null ? "null" : $"({value.X * MmPerFoot:F1}, {value.Y * MmPerFoot:F1}, {value.Z * MmPerFoot:F1})";
        }

        /// <summary>
        /// On failure this returns a description of the exception instead of null, so the error
        /// shows in the report text itself.
        /// </summary>
        private static string? SafeRead(Func<string?> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                return $"Error ({ex.GetType().Name}: {ex.Message})";
            }
        }

        /// <summary>
        /// Unlike the string overload, this one returns null on failure, which lets callers choose
        /// their own placeholder.
        /// </summary>
        private static double? SafeRead(Func<double> action)
        {
            try
            {
                return action();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every run overwrites this single file, so only the latest report is kept.
        /// </summary>
        private const string ReportFileName = "duct-connector-detail.log";

        /// <summary>
        /// Creates the app-data directory if needed, then writes the file. It returns the full path
        /// on success, or logs the error and returns null.
        /// </summary>
        private static string? WriteReport(string report)
        {
            try
            {
                Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                var path = Path.Combine(TrailPaths.AppDataDirectory, ReportFileName);
                File.WriteAllText(path, report);
                Logger.Info($"Debug Normal Duct Connector Detail written to {path}");
                return path;
            }
            catch (Exception ex)
            {
                Logger.Error("Debug Normal Duct Connector Detail: could not write report: " + ex.Message);
                return null;
            }
        }
    }
}
