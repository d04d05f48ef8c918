/*
 * Builds a plain-text report of every parameter on one Revit element and on its type, saves it to
 * a log file, copies it to the clipboard and shows a preview dialog. Execute opens a Revit context
 * scope, resolves the target element from the current selection or from an interactive pick, and
 * hands it to BuildReport. BuildReport stitches together header lines, group and classifier
 * results, an optional fabrication section and two sorted parameter sections. Most individual
 * reads go through SafeRead or a local try/catch, so a failing Revit property becomes a
 * placeholder such as "<null>" or "<error>". A failed file write or clipboard copy is logged or
 * reported in the dialog but still ends in Succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using static Galvoto.Revit.Pipeline.RevitDataBuilder;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Manual mode means Revit starts no transaction for this command, and none is opened in the
    /// code below.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugSelectedElementParametersCommand : IExternalCommand
    {
        /// <summary>
        /// The report is written under TrailPaths.AppDataDirectory with this fixed name, so each
        /// run overwrites the previous report.
        /// </summary>
        private const string ReportFileName = "selected-element-parameters.log";

        /// <summary>
        /// Returns Cancelled when the user escapes the pick. Returns Failed, with message filled
        /// in, for any other exception that reaches the outer catch. Otherwise returns Succeeded,
        /// even if the report could not be written to disk or copied to the clipboard.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var services = GalvotoApplication.EnsureServices();
                var scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor = services.GetRequiredService<IRevitContextAccessor>();

                // The context accessor is queried only inside this scope, which is built from the
                // command's UI application, so all of the work stays within the using block.
                using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    var context = contextAccessor.GetRequiredContext();
                    var doc = context.Document
                        ?? throw new InvalidOperationException("DebugSelectedElementParametersCommand: no active document.");
                    var uiDoc = context.UiDocument
                        ?? throw new InvalidOperationException("No active UI document.");

                    Element element;
                    // Cancelling the interactive pick returns Cancelled before any report is built
                    // or written.
                    try
                    {
                        element = ResolveTargetElement(doc, uiDoc);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    // The active view drives the visible-identity lookup in the fabrication
                    // section; when it is null, that lookup is skipped.
                    var report = BuildReport(doc, context.UiDocument?.ActiveView, element);
                    // The file is written before the clipboard attempt, so the log exists even
                    // when the copy fails.
                    WriteReport(report);

                    // Any exception from the clipboard or from the first dialog falls through to a
                    // second dialog that shows the same preview but does not claim a copy was
                    // made.
                    try
                    {
                        DebugClipboard.SetText(report);
                        TaskDialog.Show(
                            "Galvoto Debug Element Parameters",
                            "Element parameter report copied to clipboard.\n\n" +
                            "Use the INSTANCE PARAMETERS section to compare against the Parameter Sync dropdown.\n\n" +
                            Preview(report));
                    }
                    catch
                    {
                        TaskDialog.Show(
                            "Galvoto Debug Element Parameters",
                            "Clipboard copy failed. Showing the report preview instead.\n\n" +
                            Preview(report));
                    }

                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged, copied into Revit's out message and shown to
                // the user.
                Logger.Error($"Debug Selected Element Parameters: {ex.Message}");
                message = $"Debug Selected Element Parameters failed: {ex.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Creates the directory if it is missing and overwrites the file. Errors are logged and
        /// swallowed, so an unwritable folder does not fail the command.
        /// </summary>
        private static void WriteReport(string report)
        {
            try
            {
                Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                var outputPath = Path.Combine(TrailPaths.AppDataDirectory, ReportFileName);
                File.WriteAllText(outputPath, report);
            }
            catch (Exception ex)
            {
                Logger.Error($"Debug Selected Element Parameters: could not write report: {ex.Message}");
            }
        }

        /// <summary>
        /// Exactly one preselected element is used directly. With zero or several selected, for
        /// example two elements, the existing selection is ignored and the user must pick one.
        /// PickObject throws OperationCanceledException on Esc, which Execute maps to Cancelled.
        /// </summary>
        private static Element ResolveTargetElement(Document doc, UIDocument uiDoc)
        {
            var selectedIds = uiDoc.Selection.GetElementIds().ToList();
            if (selectedIds.Count == 1)
            {
                return doc.GetElement(selectedIds[0])
                    ?? throw new InvalidOperationException("Selected element was not found.");
            }

            var reference = uiDoc.Selection.PickObject(
                ObjectType.Element,
                "Select one element to copy its parameters to the clipboard.");
            return doc.GetElement(reference.ElementId)
                ?? throw new InvalidOperationException("Selected element was not found.");
        }

        /// <summary>
        /// Section order is fixed: header, note, Galvoto group and classifier, fabrication details
        /// for FabricationPart only, instance parameters, then type parameters.
        /// </summary>
        private static string BuildReport(Document doc, View? activeView, Element element)
        {
            var sb = new StringBuilder();
            var elementType = GetElementType(doc, element);

            sb.AppendLine("=== GALVOTO ELEMENT PARAMETER DEBUG ===");
            sb.AppendLine($"Exported at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Document: {doc.Title}");
            sb.AppendLine($"ActiveView: {SafeRead(() => activeView?.Name) ?? "<none>"}");
            sb.AppendLine($"ElementId: {element.Id.GetIdValue()}");
            sb.AppendLine($"Category: {element.Category?.Name ?? "<none>"}");
            sb.AppendLine($"ElementClass: {element.GetType().FullName ?? element.GetType().Name}");
            sb.AppendLine($"ElementName: {SafeRead(() => element.Name) ?? "<null>"}");
            // Family tries the type's FamilyName first and falls back to a FamilyInstance's symbol
            // family; an element that has neither shows "<null>".
            sb.AppendLine($"Family: {SafeRead(() => (elementType as ElementType)?.FamilyName) ?? SafeRead(() => (element as FamilyInstance)?.Symbol?.Family?.Name) ?? "<null>"}");
            sb.AppendLine($"TypeName: {SafeRead(() => elementType?.Name) ?? "<null>"}");
            sb.AppendLine();
            sb.AppendLine("NOTE:");
            sb.AppendLine("  Parameter Sync should use the INSTANCE PARAMETERS section, not the TYPE PARAMETERS section.");
            sb.AppendLine("  Values below are raw Revit parameter reads for this picked element.");
            sb.AppendLine();
            ElementGroup? group = ElementGroupResolver.GetGroup(element);
            sb.AppendLine($"GalvotoGroup: {group?.ToString() ?? "<none>"}");
            sb.AppendLine($"Classifier: {(group.HasValue ? SafeRead(() => ElementClassifier.Classify(element, group.Value)) ?? "<declined>" : "<n/a>")}");
            sb.AppendLine();
            if (element is FabricationPart fabricationPart)
            {
                AppendFabricationClassification(sb, activeView, fabricationPart);
            }

            AppendParameterSection(sb, "INSTANCE PARAMETERS", element);
            sb.AppendLine();
            AppendParameterSection(sb, "TYPE PARAMETERS", elementType);

            return sb.ToString();
        }

        /// <summary>
        /// Adds service, item, straight/tap flags, connector shapes and classifier results for a
        /// fabrication part, and when a view is given, the other visible parts that share its
        /// identity.
        /// </summary>
        private static void AppendFabricationClassification(StringBuilder sb, View? activeView, FabricationPart part)
        {
            sb.AppendLine("FABRICATION CLASSIFICATION");
            sb.AppendLine("=========================");
            sb.AppendLine($"FabricationService: {SafeRead(() => part.ServiceName) ?? "<null>"}");
            sb.AppendLine($"FabricationIdentityType: {SafeRead(() => FabricationPartDisplayNameResolver.ResolveIdentityTypeName(part)) ?? "<null>"}");
            sb.AppendLine($"FabricationItem: {SafeRead(() => part.ItemNumber) ?? "<null>"}");
            sb.AppendLine($"IsStraight: {SafeRead(() => part.IsAStraight().ToString()) ?? "<error>"}");
            sb.AppendLine($"IsATap: {SafeRead(() => part.IsATap().ToString()) ?? "<error>"}");

            // Only Revit's InvalidOperationException is caught here and turned into "unreadable"
            // lines; any other exception from the connector reads propagates to Execute and fails
            // the command.
            try
            {
                var profiles = new List<string>();
                var connectorManager = part.ConnectorManager;
                if (connectorManager == null)
                {
                    sb.AppendLine("ConnectorProfilesReadable: No");
                    sb.AppendLine("ConnectorProfiles: <no connector manager>");
                }
                else
                {
                    // One shape name is recorded per connector, so a part with two round ends
                    // lists "Round, Round".
                    foreach (Autodesk.Revit.DB.Connector connector in connectorManager.Connectors)
                    {
                        profiles.Add(connector.Shape.ToString());
                    }

                    sb.AppendLine("ConnectorProfilesReadable: Yes");
                    sb.AppendLine($"ConnectorProfiles: {(profiles.Count == 0 ? "<none>" : string.Join(", ", profiles))}");
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                sb.AppendLine("ConnectorProfilesReadable: No");
                sb.AppendLine("ConnectorProfiles: <Revit InvalidOperationException>");
            }

            // These two classifications are not wrapped in SafeRead, so an exception here
            // propagates to Execute and fails the command.
            sb.AppendLine($"Production Duct classification: {ElementClassifier.Classify(part, ElementGroup.Duct) ?? "<none>"}");
            sb.AppendLine($"Production FabricationDuct classification: {ElementClassifier.Classify(part, ElementGroup.FabricationDuct) ?? "<none>"}");

            if (activeView != null)
            {
                // Collects the FabricationParts in the active view whose service name matches
                // ordinally and whose ItemCustomId is equal, ordered by id. The picked part
                // matches itself when it is visible. Two unreadable service names both become null
                // and compare equal.
                var visibleIdentity = new FilteredElementCollector(part.Document, activeView.Id)
                    .OfClass(typeof(FabricationPart))
                    .Cast<FabricationPart>()
                    .Where(candidate =>
                        string.Equals(
                            SafeRead(() => candidate.ServiceName),
                            SafeRead(() => part.ServiceName),
                            StringComparison.Ordinal)
                        && candidate.ItemCustomId == part.ItemCustomId)
                    .OrderBy(candidate => candidate.Id.GetIdValue())
                    .ToList();

                sb.AppendLine($"VisibleIdentityCount: {visibleIdentity.Count}");
                sb.AppendLine($"VisibleIdentityIds: {(visibleIdentity.Count == 0 ? "<none>" : string.Join(", ", visibleIdentity.Select(candidate => candidate.Id.GetIdValue())))}");
                // Classifications are de-duplicated ordinally: three matches classified A, A, B
                // print "A, B".
                sb.AppendLine($"VisibleIdentityClassifications: {(visibleIdentity.Count == 0 ? "<none>" : string.Join(", ", visibleIdentity.Select(candidate => ElementClassifier.Classify(candidate, ElementGroup.FabricationDuct) ?? "<none>").Distinct(StringComparer.Ordinal)))}");
            }

            sb.AppendLine();
        }

        private static void AppendParameterSection(StringBuilder sb, string title, Element? owner)
        {
            sb.AppendLine(title);
            sb.AppendLine(new string('=', title.Length));

            if (owner == null)
            {
                sb.AppendLine("<none>");
                return;
            }

            var rows = new List<ParameterDebugRow>();
            foreach (Parameter parameter in owner.Parameters)
                rows.Add(BuildRow(parameter));

            // Rows are sorted by name ignoring case, then by the stable key, so parameters that
            // share a name keep the same order from run to run.
            foreach (var row in rows
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.StableSortKey, StringComparer.Ordinal))
            {
                sb.AppendLine($"- {row.Name}");
                sb.AppendLine($"  StorageType: {row.StorageType}");
                sb.AppendLine($"  IsReadOnly: {row.IsReadOnly}");
                sb.AppendLine($"  IsShared: {row.IsShared}");
                sb.AppendLine($"  ParameterId: {row.ParameterId}");
                sb.AppendLine($"  Kind: {row.Kind}");
                // SharedGuid only appears for shared parameters whose GUID could be read.
                if (!string.IsNullOrWhiteSpace(row.SharedGuid))
                    sb.AppendLine($"  SharedGuid: {row.SharedGuid}");
                sb.AppendLine($"  ValueString: {row.ValueString}");
                sb.AppendLine($"  RawValue: {row.RawValue}");
            }

            if (rows.Count == 0)
                sb.AppendLine("<none>");
        }

        /// <summary>
        /// Builds one row of preformatted strings. The sort key joins id, GUID and name; a
        /// non-shared parameter with id 12345 named Mark gets "12345||Mark" because the null GUID
        /// interpolates as empty.
        /// </summary>
        private static ParameterDebugRow BuildRow(Parameter parameter)
        {
            string name = SafeRead(() => parameter.Definition?.Name) ?? "<unnamed>";
            string storageType = SafeRead(() => parameter.StorageType.ToString()) ?? "<unknown>";
            string parameterId = SafeRead(() => parameter.Id.GetIdValue().ToString()) ?? "<unknown>";
            // IsShared is read here outside SafeRead, so an exception from it escapes BuildRow.
            string? sharedGuid = parameter.IsShared
                ? SafeRead(() => parameter.GUID.ToString())
                : null;
            string kind = ResolveParameterKind(parameter);
            return new ParameterDebugRow(
                Name: name,
                StableSortKey: $"{parameterId}|{sharedGuid}|{name}",
                StorageType: storageType,
                IsReadOnly: SafeRead(() => parameter.IsReadOnly.ToString()) ?? "<unknown>",
                IsShared: SafeRead(() => parameter.IsShared.ToString()) ?? "<unknown>",
                ParameterId: parameterId,
                Kind: kind,
                SharedGuid: sharedGuid,
                ValueString: FormatValueString(parameter),
                RawValue: FormatRawValue(parameter));
        }

        /// <summary>
        /// Shared takes precedence. Otherwise, a non-negative id counts as Project and a negative
        /// id as BuiltIn, since Revit's built-in parameters use negative ids.
        /// </summary>
        private static string ResolveParameterKind(Parameter parameter)
        {
            if (parameter.IsShared)
                return "Shared";

            return parameter.Id.GetIdValue() >= 0L
                ? "Project"
                : "BuiltIn";
        }

        /// <summary>
        /// AsValueString gives the display-formatted value with units, or null when Revit has no
        /// formatted text for it.
        /// </summary>
        private static string FormatValueString(Parameter parameter)
            => SafeRead(() => parameter.AsValueString()) ?? "<null>";

        /// <summary>
        /// Reads the value by storage type. Doubles use the "R" round-trip format and are in
        /// Revit's internal units. Any exception is reported inline as "&lt;error: message&gt;"
        /// instead of stopping the report.
        /// </summary>
        private static string FormatRawValue(Parameter parameter)
        {
            try
            {
                return parameter.StorageType switch
                {
                    StorageType.String => parameter.AsString() ?? "<null>",
                    StorageType.Integer => parameter.AsInteger().ToString(),
                    StorageType.Double => parameter.AsDouble().ToString("R"),
                    StorageType.ElementId => parameter.AsElementId()?.GetIdValue().ToString() ?? "<null>",
                    StorageType.None => "<none>",
                    _ => "<unsupported>",
                };
            }
            catch (Exception ex)
            {
                return $"<error: {ex.Message}>";
            }
        }

        private static Element? GetElementType(Document doc, Element element)
        {
            try
            {
                var typeId = element.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId || typeId.GetIdValue() < 0L)
                    return null;

                return doc.GetElement(typeId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Swallows every exception and returns null, so callers substitute placeholders with ??. A
        /// read that throws and a read that genuinely returns null print the same placeholder.
        /// </summary>
        private static string? SafeRead(Func<string?> action)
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
        /// Keeps dialogs short. A 5000-character report shows its first 1200 characters plus a
        /// truncation marker, while the file and the clipboard receive the full text.
        /// </summary>
        private static string Preview(string report)
        {
            const int maxLength = 1200;
            return report.Length <= maxLength
                ? report
                : report[..maxLength] + "\n... [truncated]";
        }

        /// <summary>
        /// Every field is already formatted as a string, so the report loop prints the values
        /// without any further Revit calls.
        /// </summary>
        private sealed record ParameterDebugRow(
            string Name,
            string StableSortKey,
            string StorageType,
            string IsReadOnly,
            string IsShared,
            string ParameterId,
            string Kind,
            string? SharedGuid,
            string ValueString,
            string RawValue);
    }
}
