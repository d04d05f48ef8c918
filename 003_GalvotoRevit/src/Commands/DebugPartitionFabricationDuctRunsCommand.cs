/*
 * Colors each fabrication duct run in the active view by turning duct segments, fittings and
 * accessories into a continuity graph and taking its connected components. Execute builds raw duct
 * data and passes it to PartitionRuns. PartitionRuns classifies each element into a node kind,
 * links nodes only through connectors allowed to carry run continuity, and collects components
 * breadth-first, keeping those that hold at least one duct. Each resulting run gets a palette
 * color, applied as view overrides inside one transaction. A text report is then logged, copied to
 * the clipboard when possible and summarized in a dialog. Only Execute and FindSolidFillPatternId
 * touch the Revit document; the partition helpers work purely on the raw data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using InvalidOperationException = System.InvalidOperationException;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Debug command that visualizes the logical partition of fabrication duct runs.
    /// Tap/Shoe branch fittings and Splitter fittings remain barriers, so branch legs
    /// stay with their main run instead of being spread across unrelated runs.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugPartitionFabricationDuctRunsCommand : IExternalCommand
    {
        /// <summary>
        /// Roles an element can play in the partition. Only RunDuct, through its primary
        /// connectors, and InlineBridge ever create continuity edges, so the other three kinds
        /// separate runs and never appear in one.
        /// </summary>
        enum PartitionNodeKind
        {
            /// <summary>
            /// Fabrication-sourced duct segment; the only kind that makes a component count as a
            /// run.
            /// </summary>
            RunDuct,
            /// <summary>
            /// Fitting or accessory with exactly two connectors; every connector carries
            /// continuity, so it joins the ducts on both sides into one run and is colored with
            /// them.
            /// </summary>
            InlineBridge,
            /// <summary>
            /// Fitting whose instance name is "Tap", compared case-insensitively.
            /// </summary>
            TapBranch,
            /// <summary>
            /// Fitting named Tee, Wye or Cross, or any other fitting with three or more connectors.
            /// </summary>
            Splitter,
            /// <summary>
            /// Fitting with fewer than two connectors, or accessory with any connector count other
            /// than two.
            /// </summary>
            Barrier,
        }

        /// <summary>
        /// One graph vertex per element id; PrimaryConnectorIds is filled only for RunDuct nodes
        /// and stays empty for fittings and accessories, which never consult it.
        /// </summary>
        sealed record PartitionNode(
            long ElementId,
            PartitionNodeKind Kind,
            string Label,
            IReadOnlyList<RawConnector> Connectors,
            HashSet<int> PrimaryConnectorIds);

        /// <summary>
        /// A connected component holding at least one duct; both id lists are sorted ascending.
        /// </summary>
        sealed record PartitionedRun(
            string RunId,
            IReadOnlyList<long> DuctIds,
            IReadOnlyList<long> InlineBridgeIds);

        /// <summary>
        /// ContinuityEdges counts each undirected edge once; Nodes holds every classified element
        /// in ascending id order, including ones left out of all runs.
        /// </summary>
        sealed record PartitionResult(
            IReadOnlyList<PartitionedRun> Runs,
            IReadOnlyList<PartitionNode> Nodes,
            int ContinuityEdges);

        /// <summary>
        /// Executes the debug command.
        /// </summary>
        /// <param name="commandData">The Revit command data.</param>
        /// <param name="message">A message returned by the command.</param>
        /// <param name="elements">A set of elements returned by the command.</param>
        /// <returns>The result of the command execution.</returns>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var serviceProvider = GalvotoApplication.EnsureServices();
                var contextScopeFactory = serviceProvider.GetRequiredService<IRevitContextScopeFactory>();
                var contextAccessor = serviceProvider.GetRequiredService<IRevitContextAccessor>();
                using (contextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    var context = contextAccessor.GetRequiredContext();
                    var doc = context.Document
                        ?? throw new InvalidOperationException("DebugPartitionFabricationDuctRunsCommand: no active document.");
                    var view = context.UiDocument?.ActiveView
                        ?? throw new InvalidOperationException("DebugPartitionFabricationDuctRunsCommand: no active view.");
                    var dataBuilder = serviceProvider.GetRequiredService<IRevitDataBuilder>();
                    // The partition is computed entirely from this snapshot, before any
                    // transaction starts, not from live elements.
                    var rawData = dataBuilder.BuildMappingFreeDuctRunData(null, null, true);
                    var partition = PartitionRuns(rawData);

                    // No transaction has started yet, so returning Cancelled here leaves the view
                    // unchanged.
                    if (partition.Runs.Count == 0)
                    {
                        TaskDialog.Show(
                            "Galvoto Debug Partition Runs",
                            "No visible fabrication duct run segments were found in the active view.");
                        return Result.Cancelled;
                    }

                    // Colors follow run order, so P-Run-1 always receives the first palette entry.
                    var colorMap = BuildRunColorMap(partition.Runs.Select(run => run.RunId).ToList());
                    var solidFillPatternId = FindSolidFillPatternId(doc);

                    // Element overrides modify the document and need this manual transaction; they
                    // stay on the view after commit, and taps, splitters and barriers keep their
                    // existing graphics. An exception before Commit leaves the transaction
                    // uncommitted, and its disposal rolls the overrides back.
                    using var transaction = new Transaction(doc, "Galvoto - Debug Partition Fabrication Duct Runs");
                    transaction.Start();

                    foreach (var run in partition.Runs)
                    {
                        // All ducts and bridges of one run share one settings object, so they get
                        // the same color.
                        var overrideSettings = CreateOverrideSettings(colorMap[run.RunId], solidFillPatternId);

                        foreach (var ductId in run.DuctIds)
                        {
                            view.SetElementOverrides(RevitApiCompatibilityExtensions.CreateElementId(ductId), overrideSettings);
                        }

                        foreach (var bridgeId in run.InlineBridgeIds)
                        {
                            view.SetElementOverrides(RevitApiCompatibilityExtensions.CreateElementId(bridgeId), overrideSettings);
                        }
                    }

                    transaction.Commit();

                    var report = BuildReport(partition);
                    Logger.Info(report);

                    // A clipboard failure must not fail the command, because the overrides are
                    // already committed.
                    try
                    {
                        DebugClipboard.SetText(report);
                    }
                    catch
                    {
                        // Clipboard may be unavailable in batch/headless execution; the Galvoto log still has the report.
                    }

                    var title = "Galvoto Debug Partition Runs";
                    TaskDialog.Show(
                        title,
                        $"Colored {partition.Runs.Sum(run => run.DuctIds.Count)} duct segment(s) and {partition.Runs.Sum(run => run.InlineBridgeIds.Count)} inline bridge fitting/accessory element(s) " +
                        $"across {partition.Runs.Count} partitioned run(s) in '{view.Name}'.\n\n" +
                        "Tap/shoe and splitter elements are intentionally not colored.\n" +
                        "The debug report was printed to Galvoto logs and copied to clipboard when possible.");

                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation is reported as Cancelled, with no log entry or dialog.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other error is logged, returned to Revit through message and shown to the
                // user.
                Logger.Error($"Debug Partition Fabrication Duct Runs: {ex.Message}");
                message = $"Debug Partition Fabrication Duct Runs failed: {ex.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Node ids are visited in ascending order, which makes run numbering deterministic: each
        /// component is numbered by its lowest element id, whichever kind that element is. For
        /// example, components with lowest ids 5 and 12 become P-Run-1 and P-Run-2.
        /// </summary>
        private static PartitionResult PartitionRuns(RawPipelineData rawData)
        {
            var nodes = BuildNodes(rawData);
            var graph = BuildContinuityGraph(nodes);
            var visited = new HashSet<long>();
            var partitions = new List<PartitionedRun>();

            foreach (var nodeId in nodes.Keys.OrderBy(id => id))
            {
                // Add returns false for ids already reached by an earlier traversal, so each
                // element lands in exactly one component; the root is marked here before
                // CollectComponent sees it.
                if (!visited.Add(nodeId))
                    continue;

                var componentElementIds = CollectComponent(nodeId, graph, visited);
                var ductIds = componentElementIds
                    .Where(id => nodes[id].Kind == PartitionNodeKind.RunDuct)
                    .OrderBy(id => id)
                    .ToList();

                // Components made only of bridges, taps, splitters or barriers produce no run. A
                // lone Tee, for instance, has no edges and is skipped.
                if (ductIds.Count == 0)
                    continue;

                var inlineBridgeIds = componentElementIds
                    .Where(id => nodes[id].Kind == PartitionNodeKind.InlineBridge)
                    .OrderBy(id => id)
                    .ToList();

                // Numbering uses partitions.Count, so skipped components leave no gaps in the run
                // ids.
                partitions.Add(new PartitionedRun(
                    $"P-Run-{partitions.Count + 1}",
                    ductIds,
                    inlineBridgeIds));
            }

            return new PartitionResult(
                partitions,
                nodes.Values.OrderBy(node => node.ElementId).ToList(),
                CountUndirectedEdges(graph));
        }

        /// <summary>
        /// Non-fabrication ducts never become nodes, so connectors pointing at them find no
        /// neighbor and create no edge. Entries are keyed by element id and later assignments
        /// overwrite earlier ones: an id listed both as a fitting and as an accessory ends up
        /// classified as an accessory, and duplicates between the regular and topology-bridge lists
        /// collapse into one node.
        /// </summary>
        private static Dictionary<long, PartitionNode> BuildNodes(RawPipelineData rawData)
        {
            var nodes = new Dictionary<long, PartitionNode>();

            foreach (var duct in rawData.DuctSegments.Where(duct => duct.SourceKind == DuctSourceKind.Fabrication))
            {
                nodes[duct.ElementId.ElementId] = new PartitionNode(
                    duct.ElementId.ElementId,
                    PartitionNodeKind.RunDuct,
                    duct.InstanceName,
                    duct.Connectors,
                    ResolvePrimaryDuctConnectorIds(duct));
            }

            foreach (var fitting in rawData.DuctFittings.Concat(rawData.DuctTopologyBridgeFittings))
            {
                nodes[fitting.ElementId.ElementId] = new PartitionNode(
                    fitting.ElementId.ElementId,
                    ClassifyFitting(fitting),
                    fitting.InstanceName,
                    fitting.Connectors,
                    new HashSet<int>());
            }

            foreach (var accessory in rawData.DuctAccessories.Concat(rawData.DuctTopologyBridgeAccessories))
            {
                nodes[accessory.ElementId.ElementId] = new PartitionNode(
                    accessory.ElementId.ElementId,
                    ClassifyAccessory(accessory),
                    accessory.InstanceName,
                    accessory.Connectors,
                    new HashSet<int>());
            }

            return nodes;
        }

        /// <summary>
        /// Checks run in order and the first match wins. A two-connector fitting named "Tap" is
        /// TapBranch, not InlineBridge. An unnamed three-connector fitting is a Splitter by count.
        /// Counts include unconnected connectors, so a two-connector fitting with one open end is
        /// still an InlineBridge.
        /// </summary>
        private static PartitionNodeKind ClassifyFitting(RawDuctFitting fitting)
        {
            if (string.Equals(fitting.InstanceName, "Tap", StringComparison.OrdinalIgnoreCase))
                return PartitionNodeKind.TapBranch;

            if (IsKnownSplitterInstance(fitting.InstanceName))
                return PartitionNodeKind.Splitter;

            if (fitting.Connectors.Count >= 3)
                return PartitionNodeKind.Splitter;

            if (fitting.Connectors.Count == 2)
                return PartitionNodeKind.InlineBridge;

            // Zero or one connector: nothing to pass continuity through.
            return PartitionNodeKind.Barrier;
        }

        /// <summary>
        /// Accessories are never taps or splitters; only their connector count decides.
        /// </summary>
        private static PartitionNodeKind ClassifyAccessory(RawDuctAccessory accessory)
        {
            if (accessory.Connectors.Count == 2)
                return PartitionNodeKind.InlineBridge;

            return PartitionNodeKind.Barrier;
        }

        private static bool IsKnownSplitterInstance(string instanceName)
        {
            return string.Equals(instanceName, "Tee", StringComparison.OrdinalIgnoreCase)
                || string.Equals(instanceName, "Wye", StringComparison.OrdinalIgnoreCase)
                || string.Equals(instanceName, "Cross", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With at most two connected ends, all connected ends participate in run continuity.
        /// With three or more, the connected ends nearest the duct's start and end points
        /// participate; if both resolve to the same connector, the connected pair spanning the
        /// largest distance is used instead. The remaining ends are branch candidates.
        /// </summary>
        private static HashSet<int> ResolvePrimaryDuctConnectorIds(RawDuctSegment duct)
        {
            // Open ends are dropped first, since they can never link to a neighbor.
            var connectedConnectors = duct.Connectors
                .Where(connector => connector.IsConnected)
                .ToList();

            // With two or fewer connected ends both are primary, which covers a plain straight
            // segment.
            if (connectedConnectors.Count <= 2)
            {
                return connectedConnectors.Select(connector => connector.Id).ToHashSet();
            }

            // Ties in distance go to the lower connector id. Example: start (0,0,0), end (10,0,0),
            // connectors 1 at (0,0,0), 2 at (10,0,0) and 3 at (5,1,0). Start picks 1 and end picks
            // 2, so {1, 2} are primary and 3 is a branch that links to nothing.
            var startConnector = connectedConnectors
                .OrderBy(connector => DistanceSquared(connector.Origin, duct.StartPoint))
                .ThenBy(connector => connector.Id)
                .First();
            var endConnector = connectedConnectors
                .OrderBy(connector => DistanceSquared(connector.Origin, duct.EndPoint))
                .ThenBy(connector => connector.Id)
                .First();

            if (startConnector.Id != endConnector.Id)
            {
                return new HashSet<int> { startConnector.Id, endConnector.Id };
            }

            // Fallback for when one connector is nearest to both ends. Each unordered pair is
            // scored once by squared distance, the largest wins, and ties go to the lower ids. For
            // connectors at x = 0, 1 and 4, the pairs score 1, 16 and 9, so the 0 and 4 pair
            // becomes primary.
            var farthestPair = connectedConnectors
                .SelectMany(first => connectedConnectors
                    .Where(second => second.Id > first.Id)
                    .Select(second => new
                    {
                        First = first,
                        Second = second,
                        Distance = DistanceSquared(first.Origin, second.Origin),
                    }))
                .OrderByDescending(pair => pair.Distance)
                .ThenBy(pair => pair.First.Id)
                .ThenBy(pair => pair.Second.Id)
                .FirstOrDefault();

            if (farthestPair != null)
            {
                return new HashSet<int> { farthestPair.First.Id, farthestPair.Second.Id };
            }

            return new HashSet<int> { startConnector.Id };
        }

        /// <summary>
        /// An edge needs agreement from both sides: the node's own connector must be usable, and
        /// the neighbor must have a usable connector listing this node. So a duct's branch
        /// connector touching a bridge makes no edge, and nothing connects through a tap or
        /// splitter even from a duct's primary port. Every node gets an entry, even with no edges,
        /// so CollectComponent can index any id.
        /// </summary>
        private static Dictionary<long, List<long>> BuildContinuityGraph(
            IReadOnlyDictionary<long, PartitionNode> nodes)
        {
            var graph = nodes.Keys.ToDictionary(id => id, _ => new List<long>());

            foreach (var node in nodes.Values)
            {
                foreach (var connector in node.Connectors)
                {
                    if (!CanUseConnectorForContinuity(node, connector))
                        continue;

                    foreach (var connectedElementId in connector.ConnectedToElementIds)
                    {
                        // Connections to elements outside the node set are ignored.
                        if (!nodes.TryGetValue(connectedElementId.ElementId, out var neighbor))
                            continue;

                        if (!HasUsableConnectorTo(neighbor, node.ElementId))
                            continue;

                        AddEdge(graph, node.ElementId, connectedElementId.ElementId);
                    }
                }
            }

            // Sorted neighbor lists make traversal order reproducible from one run of the command
            // to the next.
            foreach (var neighbors in graph.Values)
            {
                neighbors.Sort();
            }

            return graph;
        }

        /// <summary>
        /// Checks the reverse direction: some connector on node must both list neighborId among its
        /// connections and be usable for continuity.
        /// </summary>
        private static bool HasUsableConnectorTo(PartitionNode node, long neighborId)
        {
            return node.Connectors.Any(connector =>
                connector.ConnectedToElementIds.Contains(ElementKey.Host(neighborId))
                && CanUseConnectorForContinuity(node, connector));
        }

        /// <summary>
        /// Whether a specific connected port on node is allowed to create continuity between
        /// a run duct and an adjacent fitting/accessory. Only the primary ports of run ducts
        /// and any port of inline bridges qualify; taps, splitters and barriers never do.
        /// </summary>
        private static bool CanUseConnectorForContinuity(PartitionNode node, RawConnector connector)
        {
            // Tap, splitter and barrier nodes return false for every port.
            return node.Kind switch
            {
                PartitionNodeKind.RunDuct => node.PrimaryConnectorIds.Contains(connector.Id),
                PartitionNodeKind.InlineBridge => true,
                _ => false,
            };
        }

        /// <summary>
        /// Edges are stored in both directions. The Contains checks stop the mirrored discovery
        /// from the other node's loop, and repeated connectors to the same element, from adding
        /// duplicates that would inflate the edge count.
        /// </summary>
        private static void AddEdge(
            Dictionary<long, List<long>> graph,
            long firstId,
            long secondId)
        {
            if (!graph[firstId].Contains(secondId))
                graph[firstId].Add(secondId);

            if (!graph[secondId].Contains(firstId))
                graph[secondId].Add(firstId);
        }

        /// <summary>
        /// Breadth-first traversal that shares visited with the caller, which must already have
        /// marked rootId. Neighbors are marked when enqueued rather than when dequeued, so each id
        /// enters component exactly once.
        /// </summary>
        private static List<long> CollectComponent(
            long rootId,
            IReadOnlyDictionary<long, List<long>> graph,
            HashSet<long> visited)
        {
            var component = new List<long>();
            var queue = new Queue<long>();
            queue.Enqueue(rootId);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                component.Add(current);

                foreach (var neighbor in graph[current])
                {
                    if (visited.Add(neighbor))
                        queue.Enqueue(neighbor);
                }
            }

            component.Sort();
            return component;
        }

        /// <summary>
        /// Each edge appears in two neighbor lists, so the sum is halved. For example, edges A–B
        /// and B–C give lists of sizes 1, 2 and 1, a total of 4, so 2 edges.
        /// </summary>
        private static int CountUndirectedEdges(IReadOnlyDictionary<long, List<long>> graph)
        {
            return graph.Values.Sum(neighbors => neighbors.Count) / 2;
        }

        /// <summary>
        /// Squared distance is used only to compare distances, and it keeps the same ordering
        /// without a square root.
        /// </summary>
        private static double DistanceSquared(RawPoint first, RawPoint second)
        {
            var dx = first.X - second.X;
            var dy = first.Y - second.Y;
            var dz = first.Z - second.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// The timestamp uses local time. Classification groups are sorted by enum name
        /// alphabetically, not by declaration order. The node section shows primary connectors,
        /// which are empty for non-ducts, and the distinct connected keys, including elements
        /// outside the node set.
        /// </summary>
        private static string BuildReport(PartitionResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== GALVOTO FABRICATION DUCT RUN PARTITION DEBUG ===");
            sb.AppendLine($"Exported at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Nodes: {result.Nodes.Count}");
            sb.AppendLine($"Continuity edges: {result.ContinuityEdges}");
            sb.AppendLine($"Runs: {result.Runs.Count}");
            sb.AppendLine();

            sb.AppendLine("CLASSIFICATION:");
            foreach (var group in result.Nodes.GroupBy(node => node.Kind).OrderBy(group => group.Key.ToString()))
            {
                sb.AppendLine($"  {group.Key}: {group.Count()}");
            }
            sb.AppendLine();

            sb.AppendLine("RUNS:");
            foreach (var run in result.Runs)
            {
                sb.AppendLine(
                    $"  {run.RunId}: Ducts=[{string.Join(", ", run.DuctIds)}] " +
                    $"InlineBridges=[{string.Join(", ", run.InlineBridgeIds)}]");
            }
            sb.AppendLine();

            sb.AppendLine("NODES:");
            foreach (var node in result.Nodes)
            {
                sb.AppendLine(
                    $"  {node.ElementId}: {node.Kind} Label={node.Label} " +
                    $"PrimaryConnectors=[{string.Join(", ", node.PrimaryConnectorIds.OrderBy(id => id))}] " +
                    $"ConnectedIds=[{string.Join(", ", node.Connectors.SelectMany(connector => connector.ConnectedToElementIds).Distinct().OrderBy(id => id))}]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The fifteen palette entries cycle by run index, so index 15 maps to 15 % 15 = 0 and
        /// P-Run-16 repeats P-Run-1's color.
        /// </summary>
        private static Dictionary<string, Color> BuildRunColorMap(IReadOnlyList<string> runIds)
        {
            var palette = new[]
            {
                new Color(230, 57, 70),
                new Color(243, 114, 44),
                new Color(249, 199, 79),
                new Color(67, 170, 139),
                new Color(87, 126, 181),
                new Color(58, 134, 255),
                new Color(131, 56, 236),
                new Color(181, 23, 158),
                new Color(0, 214, 160),
                new Color(17, 138, 178),
                new Color(239, 71, 111),
                new Color(255, 209, 102),
                new Color(165, 93, 53),
                new Color(106, 76, 147),
                new Color(188, 71, 73),
            };

            // Run ids are unique, so each assignment adds a new key.
            var result = new Dictionary<string, Color>(StringComparer.Ordinal);
            for (var index = 0; index < runIds.Count; index++)
            {
                result[runIds[index]] = palette[index % palette.Length];
            }

            return result;
        }

        /// <summary>
        /// Line colors are always set. Surface and cut fills are added only when a solid fill
        /// pattern exists; otherwise only outlines are recolored.
        /// </summary>
        private static OverrideGraphicSettings CreateOverrideSettings(Color color, ElementId solidFillPatternId)
        {
            var settings = new OverrideGraphicSettings();
            settings.SetProjectionLineColor(color);
            settings.SetCutLineColor(color);

            if (solidFillPatternId != ElementId.InvalidElementId)
            {
                settings.SetSurfaceForegroundPatternId(solidFillPatternId);
                settings.SetSurfaceForegroundPatternColor(color);
                settings.SetCutForegroundPatternId(solidFillPatternId);
                settings.SetCutForegroundPatternColor(color);
            }

            return settings;
        }

        /// <summary>
        /// Takes the first solid-fill pattern the collector returns, or InvalidElementId when the
        /// document has none, which CreateOverrideSettings checks.
        /// </summary>
        private static ElementId FindSolidFillPatternId(Document doc)
        {
            var solidFill = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill);

            return solidFill?.Id ?? ElementId.InvalidElementId;
        }
    }
}
