/*
 * Recolors fabrication ducts in the active view so that each detected run shows in its own color.
 * It reloads configuration and opens a Revit context scope, and the scope must be open before the
 * context accessor can return a document. It then builds raw and normalized duct data and keeps
 * only the fabrication ducts. Each distinct run id gets a palette color based on its ordinal sort
 * position. Bridge fittings take the color of a run they connect to, and all overrides are written
 * in one transaction on the active view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Debug-only command: assigns a strong deterministic color to each 
    /// detected straight-duct flow path in the active view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugColorFabricationDuctRunsCommand :
        IExternalCommand
    {
        /// <summary>
        /// Returns Succeeded after writing overrides and Cancelled when no fabrication ducts exist
        /// or Revit cancels. Any other exception is logged, copied into message and shown, and the
        /// command returns Failed.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                var services = GalvotoApplication.EnsureServices();
                var configService =
                    services.GetRequiredService<IConfigService>();
                // Reload runs before Current is read further down, so the data build uses the
                // configuration as it stands when the command is invoked.
                configService.Reload();

                var scopeFactory =
                    services.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor =
                    services.GetRequiredService<
                        IRevitContextAccessor>();

                // The accessor only resolves a context inside this scope. Everything that needs
                // the document stays within the using block, and the scope is disposed even when
                // an exception escapes.
                using (scopeFactory.BeginScope(
                    new RevitCommandContext(commandData.Application)))
                {
                    var context =
                        contextAccessor.GetRequiredContext();

                    var document = context.Document
                                   ?? throw new InvalidOperationException(
                                       "DebugColorFabricationDuctRunsCommand: no active document.");

                    // A null UiDocument also yields a null view. The exception it leads to is
                    // caught by the generic handler below and reported as a failure.
                    var activeView = context.UiDocument?.ActiveView;

                    if (activeView is null)
                    {
                        throw new InvalidOperationException(
                            "DebugColorFabricationDuctRunsCommand: no active view.");
                    }

                    var viewToEdit = activeView;

                    var settings =
                        configService.Current;

                    var customDataBuilder =
                        services.GetRequiredService<ICustomDataBuilder>();

                    var revitDataBuilder =
                        services.GetRequiredService<IRevitDataBuilder>();

                    // rawData is used twice: once to build the normalized ducts and again later
                    // for its bridge fittings.
                    var rawData =
                        revitDataBuilder.BuildMappingFreeDuctRunData();

                    var customData =
                        customDataBuilder.Build(
                            rawData,
                            settings);

                    // Only ducts whose SourceKind is Fabrication are kept. Sorting by ordinal run
                    // id and then by position gives a stable order to the override loop.
                    var fabricationDucts =
                        customData.Ducts
                            .Where(duct =>
                                duct.SourceKind ==
                                DuctSourceKind.Fabrication)
                            .OrderBy(
                                duct => duct.Run.RunId,
                                StringComparer.Ordinal)
                            .ThenBy(
                                duct => duct.Run.PositionInRun)
                            .ToList();

                    // No transaction has been opened yet, so returning here leaves the view
                    // unchanged.
                    if (fabricationDucts.Count == 0)
                    {
                        TaskDialog.Show(
                            "Galvoto Debug Duct Runs",
                            "No visible straight fabrication ducts were found " +
                            "in the active view.");

                        return Result.Cancelled;
                    }

                    // The ids are deduplicated and sorted ordinally, so the same set of runs
                    // always maps to the same colors from one invocation to the next.
                    var runIds =
                        fabricationDucts
                            .Select(duct => duct.Run.RunId)
                            .Distinct(StringComparer.Ordinal)
                            .OrderBy(runId => runId, StringComparer.Ordinal)
                            .ToList();

                    var colorByRunId =
                        BuildRunColorMap(runIds);

                    // ToDictionary throws if two ducts share an ElementId. That exception lands in
                    // the generic catch and fails the command.
                    var fabricationDuctById =
                        fabricationDucts.ToDictionary(
                            duct => duct.ElementId);

                    // Fittings that touch no fabrication duct, or that resolve to a blank run id,
                    // are left out and stay uncolored.
                    var fabricationBridgeFittingRunAssignments =
                        ResolveBridgeFittingRunAssignments(
                            rawData.DuctTopologyBridgeFittings,
                            fabricationDuctById);

                    // The lookup runs once, outside the loop. If no solid pattern exists, the
                    // overrides change line colors only.
                    var solidFillPatternId =
                        FindSolidFillPatternId(document);

                    // If anything throws before Commit, disposing the started transaction rolls
                    // back every override already written in it.
                    using (var tx = new Transaction(
                               document,
                               "Galvoto - Debug Color Fabrication Duct Runs"))
                    {
                        tx.Start();

                        foreach (var duct in fabricationDucts)
                        {
                            // The lookup cannot miss, because colorByRunId was built from these
                            // same ducts' run ids.
                            var overrideSettings =
                                CreateOverrideSettings(
                                    colorByRunId[duct.Run.RunId],
                                    solidFillPatternId);

                            viewToEdit.SetElementOverrides(
                                duct.ElementId.ElementId
                                    .CreateElementId(),
                                overrideSettings);
                        }

                        foreach (var fittingAssignment in
                                 fabricationBridgeFittingRunAssignments)
                        {
                            // A fitting's run id always comes from a duct in fabricationDuctById,
                            // so it is present in the color map.
                            var overrideSettings =
                                CreateOverrideSettings(
                                    colorByRunId[fittingAssignment.RunId],
                                    solidFillPatternId);

                            viewToEdit.SetElementOverrides(
                                fittingAssignment.ElementId
                                    .CreateElementId(),
                                overrideSettings);
                        }

                        // The commit happens before the summary dialog, so the counts shown
                        // describe overrides that are already saved.
                        tx.Commit();

                        TaskDialog.Show(
                            "Galvoto Debug Duct Runs",
                            $"Colored {fabricationDucts.Count} fabrication duct segment(s) " +
                            $"and {fabricationBridgeFittingRunAssignments.Count} fabrication fitting(s) " +
                            $"across {runIds.Count} detected run(s) in " +
                            $"'{viewToEdit.Name}'.\n\n" +
                            "Use Revit Reset Overrides in View to clear colors.");

                        return Result.Succeeded;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation returns Cancelled quietly, with no log entry or dialog.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Logger.Error(
                    $"Debug Color Fabrication Duct Runs: {ex.Message}");

                // Revit reports the text assigned to message when the result is Failed, and the
                // same text is also shown in a dialog.
                message =
                    $"Debug Color Fabrication Duct Runs failed: {ex.Message}";

                TaskDialog.Show("Galvoto", message);

                return Result.Failed;
            }
        }

        /// <summary>
        /// Maps run ids to a fixed palette of 24 colors. With 26 runs, index 24 wraps to palette[0]
        /// and index 25 to palette[1], so the 1st and 25th runs share a color.
        /// </summary>
        private static Dictionary<string, Color> BuildRunColorMap(
            IReadOnlyList<string> runIds)
        {
            var palette = new[]
            {
                new Color(230, 57, 70),
                new Color(249, 68, 68),
                new Color(243, 114, 44),
                new Color(248, 150, 30),
                new Color(249, 199, 79),
                new Color(144, 190, 109),
                new Color(67, 170, 139),
                new Color(77, 144, 142),
                new Color(87, 126, 181),
                new Color(39, 125, 161),
                new Color(58, 134, 255),
                new Color(131, 56, 236),
                new Color(123, 44, 191),
                new Color(181, 23, 158),
                new Color(247, 37, 133),
                new Color(0, 214, 160),
                new Color(0, 152, 140),
                new Color(17, 138, 178),
                new Color(152, 193, 217),
                new Color(239, 71, 111),
                new Color(255, 209, 102),
                new Color(165, 93, 53),
                new Color(106, 76, 147),
                new Color(188, 71, 73)
            };

            var colorByRunId =
                new Dictionary<string, Color>(
                    StringComparer.Ordinal);

            // Color depends only on a run's position in the sorted list, not on the run id's
            // content.
            for (var index = 0; index < runIds.Count; index++)
            {
                colorByRunId[runIds[index]] =
                    palette[index % palette.Length];
            }

            return colorByRunId;
        }

        /// <summary>
        /// Resolves a run id for each bridge fitting in input order and drops any fitting whose id
        /// comes back null or whitespace.
        /// </summary>
        private static List<(long ElementId, string RunId)>
            ResolveBridgeFittingRunAssignments(
                IReadOnlyList<RawDuctFitting> fabricationBridgeFittings,
                IReadOnlyDictionary<ElementKey, NormalizedDuct> fabricationDuctById)
        {
            var assignments =
                new List<(long ElementId, string RunId)>();

            foreach (var fitting in fabricationBridgeFittings)
            {
                var runId =
                    ResolveBridgeFittingRunId(
                        fitting,
                        fabricationDuctById);

                if (string.IsNullOrWhiteSpace(runId))
                {
                    continue;
                }

                assignments.Add(
                    (fitting.ElementId.ElementId, runId));
            }

            return assignments;
        }

        /// <summary>
        /// Picks one run for a fitting. It returns null when no connector touches a fabrication
        /// duct, and the single run when all touched ducts share one. For a fitting named "Tap"
        /// (case-insensitive), it chooses the run reached through the smallest connector area.
        /// Otherwise it returns the ordinally smallest run id.
        /// </summary>
        private static string? ResolveBridgeFittingRunId(
            RawDuctFitting fitting,
            IReadOnlyDictionary<ElementKey, NormalizedDuct> fabricationDuctById)
        {
            // Produces one pair for each connector-to-duct link. A connector linked to two ducts
            // yields two pairs, and a duct reached through two connectors appears twice.
            var connectedRuns =
                fitting.Connectors
                    .SelectMany(
                        connector =>
                            connector.ConnectedToElementIds.Select(
                                connectedId => (
                                    Connector: connector,
                                    ConnectedId: connectedId)))
                    .Where(x =>
                        fabricationDuctById.ContainsKey(x.ConnectedId))
                    .Select(x => (
                        Connector: x.Connector,
                        Duct: fabricationDuctById[x.ConnectedId]))
                    .ToList();

            if (connectedRuns.Count == 0)
            {
                return null;
            }

            var uniqueRunIds =
                connectedRuns
                    .Select(x => x.Duct.Run.RunId)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

            // Example: connectors reaching two ducts that are both in run "A" collapse to ["A"],
            // and "A" is returned without any tap logic.
            if (uniqueRunIds.Count == 1)
            {
                return uniqueRunIds[0];
            }

            if (string.Equals(
                    fitting.InstanceName,
                    "Tap",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Example: a tap connector of 0.5 x 0.5 (area 0.25) touching run "B" and one of 1
                // x 1 (area 1) touching run "A" selects "B". A connector with no size sorts last
                // as double.MaxValue, and equal areas fall back to ordinal run id.
                var tapRun =
                    connectedRuns
                        .Select(x => new
                        {
                            x.Duct.Run.RunId,
                            ConnectorArea =
                                ComputeConnectorArea(x.Connector)
                        })
                        .OrderBy(x =>
                            x.ConnectorArea ?? double.MaxValue)
                        .ThenBy(x => x.RunId, StringComparer.Ordinal)
                        .Select(x => x.RunId)
                        .FirstOrDefault();

                // Because connectedRuns is non-empty, tapRun can only be blank when the winning
                // run id itself is blank, and then the ordinal fallback below decides.
                if (!string.IsNullOrWhiteSpace(tapRun))
                {
                    return tapRun;
                }
            }

            // Ordinal ordering compares characters, so between "R2" and "R10" the result is "R10",
            // because '1' sorts before '2'.
            return uniqueRunIds
                .OrderBy(runId => runId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Width times height takes precedence over diameter, with both in the connector's own
        /// units. Example: a diameter of 2 gives a radius of 1 and an area of about 3.1416. The
        /// result is null when neither size is set.
        /// </summary>
        private static double? ComputeConnectorArea(
            RawConnector connector)
        {
            if (connector.Width.HasValue &&
                connector.Height.HasValue)
            {
                return
                    connector.Width.Value *
                    connector.Height.Value;
            }

            if (connector.Diameter.HasValue)
            {
                var radius =
                    connector.Diameter.Value / 2.0;

                return Math.PI * radius * radius;
            }

            return null;
        }

        private static OverrideGraphicSettings CreateOverrideSettings(
            Color color,
            ElementId solidFillPatternId)
        {
            var settings = new OverrideGraphicSettings();

            // Projection and cut line colors are always set. Surface and cut fill patterns are
            // added only when a solid fill pattern was found.
            settings.SetProjectionLineColor(color);
            settings.SetCutLineColor(color);

            if (solidFillPatternId !=
                ElementId.InvalidElementId)
            {
                settings
                    .SetSurfaceForegroundPatternId(solidFillPatternId);

                settings
                    .SetSurfaceForegroundPatternColor(color);

                settings
                    .SetCutForegroundPatternId(solidFillPatternId);

                settings
                    .SetCutForegroundPatternColor(color);
            }

            return settings;
        }

        private static ElementId FindSolidFillPatternId(
            Document doc)
        {
            // Takes the first solid fill pattern in collector order and returns InvalidElementId
            // when the document has none.
            var solidFill =
                new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(pattern =>
                        pattern.GetFillPattern()
                            .IsSolidFill);

            return
                solidFill?.Id ??
                ElementId.InvalidElementId;
        }
    }
}
