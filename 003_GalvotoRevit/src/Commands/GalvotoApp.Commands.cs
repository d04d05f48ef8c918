/*
 * Builds a text report on fabrication parts for diagnosis. It scans every fabrication part in the
 * document into one flat row per part, with all values read defensively. It then groups the
 * non-straight fittings by service name and CID and looks for four kinds of clash: conflicting
 * descriptions, the same conflicts split by family, family names shared by several service/type
 * pairs, and product codes shared by several types. Execute collects the rows and runs the
 * groupings, BuildReport renders them into one string, and that string is written to a temp file,
 * copied to the clipboard when possible, and previewed in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Revit;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Diagnostic Fabrication description probe: scans every fabrication part in
    /// the document, groups the non-straight fittings by service and CID, reports
    /// description conflicts plus family-name and product-code collisions, writes
    /// the report to a temp file and copies it to the clipboard.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugFabricationDescriptionProbeCommand : IExternalCommand
    {
        /// <summary>
        /// One snapshot per fabrication part, built by ReadRow. Every string field has already
        /// passed through Read, so it is never null: it holds a trimmed value, "&lt;blank&gt;", or
        /// an "&lt;error:...&gt;" marker. IsStraight is null only when IsAStraight threw for that
        /// part.
        /// </summary>
        private sealed record ProbeRow(
            string ElementId,
            string TypeId,
            string TypeFamily,
            string TypeName,
            string ProductCode,
            string ProductListEntry,
            string PartGuid,
            string ServiceName,
            string ServiceId,
            string Cid,
            bool? IsStraight,
            string Description,
            string Classification);

        /// <summary>
        /// Runs the whole probe inside a Revit context scope. Each part is read once, and every
        /// grouping is computed from that cached list. The counts feed both the report and the
        /// dialog.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // GetRequiredService throws if a service is not registered, and that exception
                // lands in the general catch below.
                var sp = GalvotoApplication.EnsureServices();
                var scopeFac = sp.GetRequiredService<Galvoto.Revit.Runtime.IRevitContextScopeFactory>();
                var accessor = sp.GetRequiredService<Galvoto.Revit.Runtime.IRevitContextAccessor>();
                // The context accessor resolves only while this scope is open, so every step that
                // reads ctx must stay inside the using block. The scope is disposed on every exit
                // path, including exceptions.
                using (scopeFac.BeginScope(new Galvoto.Revit.Runtime.RevitCommandContext(commandData.Application)))
                {
                    var ctx = accessor.GetRequiredContext();
                    var doc = ctx.Document ?? throw new InvalidOperationException(
                        "DebugFabricationDescriptionProbeCommand: no active document.");
                    // A view is required even though the scan covers the whole document; its name
                    // appears only in the dialog and in the report header.
                    var activeView = ctx.UiDocument?.ActiveView
                        ?? throw new InvalidOperationException(
                            "DebugFabricationDescriptionProbeCommand: no active view.");

                    // The collector is built on the document alone, not on a view, so parts from
                    // every view are included.
                    var parts = new FilteredElementCollector(doc)
                        .OfClass(typeof(FabricationPart))
                        .Cast<FabricationPart>();
                    // ToList forces a single pass over the collector, so the Revit API is queried
                    // once per part no matter how many groupings reuse the rows.
                    var allRows = parts.Select(part => ReadRow(doc, part)).ToList();
                    // Comparing with false keeps only parts known to be fittings: straights (true)
                    // and failed reads (null) both drop out.
                    var rows = allRows
                        .Where(row => row.IsStraight == false)
                        .ToList();
                    // Parts whose straight/fitting status could not be read go into their own
                    // list, so they show up in the report instead of vanishing.
                    var readFailures = allRows
                        .Where(row => !row.IsStraight.HasValue)
                        .ToList();
                    // An identity is a service name plus a CID. Groups are sorted ordinally, so
                    // the report order does not depend on the culture.
                    var identities = rows
                        .GroupBy(row => (row.ServiceName, row.Cid))
                        .OrderBy(group => group.Key.ServiceName, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.Cid, StringComparer.Ordinal)
                        .ToList();
                    // A conflict is an identity whose members carry more than one distinct
                    // description under exact ordinal comparison. For example, members described
                    // "Elbow 90", "Elbow 90" and "elbow 90" give two distinct values, so that
                    // identity counts.
                    var conflicts = identities
                        .Where(group => group
                            .Select(row => row.Description)
                            .Distinct(StringComparer.Ordinal)
                            .Count() > 1)
                        .ToList();
                    // Same test with the type family added to the key. A group here means the
                    // descriptions still differ even within one family, which the plain identity
                    // conflicts cannot show.
                    var expandedDescriptionConflicts = rows
                        .GroupBy(row => (row.ServiceName, row.Cid, row.TypeFamily))
                        .Where(group => group
                            .Select(row => row.Description)
                            .Distinct(StringComparer.Ordinal)
                            .Count() > 1)
                        .OrderBy(group => group.Key.ServiceName, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.Cid, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.TypeFamily, StringComparer.Ordinal)
                        .ToList();
                    // Both straights and fittings take part in the collision checks; only parts
                    // with an unknown status are left out.
                    var knownRows = allRows
                        .Where(row => row.IsStraight.HasValue)
                        .ToList();
                    // The first key element is a label chosen from IsStraight, so straights and
                    // fittings never share a group. A group collides when its rows span more than
                    // one (ServiceId, TypeId) pair. Because the key uses the service name but the
                    // test uses the service id, two services with the same name and different ids
                    // also count.
                    var familyNameCollisions = knownRows
                        .GroupBy(row => (
                            row.IsStraight == true ? "FabricationDuct" : "FabricationDuctFitting",
                            row.ServiceName,
                            row.Cid,
                            row.TypeFamily))
                        .Where(group => group
                            .Select(row => (row.ServiceId, row.TypeId))
                            .Distinct()
                            .Count() > 1)
                        .OrderBy(group => group.Key.Item1, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.ServiceName, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.Cid, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.TypeFamily, StringComparer.Ordinal)
                        .ToList();
                    // Blank codes are skipped, and so are codes starting with "<". That drops the
                    // "<blank>" and "<error:...>" markers that Read produces, so missing values
                    // are not grouped together as if they were one real code.
                    var productCodeCollisions = knownRows
                        .Where(row =>
                            !string.IsNullOrWhiteSpace(row.ProductCode) &&
                            !row.ProductCode.StartsWith("<", StringComparison.Ordinal))
                        .GroupBy(row => (
                            row.IsStraight ?? false,
                            row.ServiceId,
                            row.Cid,
                            row.ProductCode))
                        .Where(group => group
                            .Select(row => row.TypeId)
                            .Distinct(StringComparer.Ordinal)
                            .Count() > 1)
                        .OrderBy(group => group.Key.Item1)
                        .ThenBy(group => group.Key.Item2, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.Item3, StringComparer.Ordinal)
                        .ThenBy(group => group.Key.Item4, StringComparer.Ordinal)
                        .ToList();
                    var report = BuildReport(
                        doc,
                        activeView,
                        allRows.Count,
                        rows,
                        readFailures,
                        identities,
                        conflicts,
                        expandedDescriptionConflicts,
                        familyNameCollisions,
                        productCodeCollisions);
                    // The file name carries a timestamp to the second, so a second run within the
                    // same second writes the same path and File.WriteAllText overwrites the
                    // earlier report.
                    var reportPath = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        $"galvoto-fabrication-descriptions-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                    System.IO.File.WriteAllText(reportPath, report, System.Text.Encoding.UTF8);
                    // Clipboard failures are swallowed on purpose so the probe still succeeds. The
                    // copied flag only changes the wording of the dialog, and the file on disk is
                    // written before this step.
                    bool copied = false;
                    try
                    {
                        DebugClipboard.SetText(report);
                        copied = true;
                    }
                    catch { }

                    // The dialog shows the counts plus a shortened report from Preview, because
                    // the full report can be far too long for a TaskDialog.
                    TaskDialog.Show(
                        "Galvoto Fabrication Descriptions",
                        $"Active view: {activeView.Name}\n" +
                        $"Fabrication parts scanned: {allRows.Count}\n" +
                        $"Fitting identities: {identities.Count}\n" +
                        $"Conflicting identities: {conflicts.Count}\n" +
                        $"Expanded description conflicts: {expandedDescriptionConflicts.Count}\n" +
                        $"Family-name collisions: {familyNameCollisions.Count}\n" +
                        $"Product-code collisions: {productCodeCollisions.Count}\n\n" +
                        (copied ? "The full report was copied to the clipboard.\n" : "Clipboard copy failed.\n") +
                        $"The full report was also written to:\n{reportPath}\n\n{Preview(report)}");
                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation is mapped to Cancelled rather than Failed, and it is not
                // logged.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception is logged. It is also placed in message, which Revit shows
                // when Failed is returned, and displayed in a dialog.
                Logger.Error($"Debug Fabrication Description Probe: {ex.Message}");
                message = $"Debug Fabrication Description Probe failed: {ex.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds one row without throwing. IsAStraight and the type lookup each have their own try
        /// block, and every other field goes through Read, so one unreadable property marks only
        /// that field instead of losing the whole part.
        /// </summary>
        private static ProbeRow ReadRow(Document document, FabricationPart part)
        {
            bool? straight;
            // Null here records that the read failed, as distinct from a known false.
            try { straight = part.IsAStraight(); }
            catch { straight = null; }
            string typeFamily, typeName;
            try
            {
                // If GetElement returns nothing or a non-ElementType, both names become empty;
                // Read below then turns them into "<blank>".
                var type = document.GetElement(part.GetTypeId()) as ElementType;
                typeFamily = type?.FamilyName?.Trim() ?? string.Empty;
                typeName = type?.Name?.Trim() ?? string.Empty;
            }
            catch
            {
                typeFamily = string.Empty;
                typeName = string.Empty;
            }

            // The type family and type name are routed through Read so they get the same blank and
            // newline normalization as the other fields.
            return new ProbeRow(
                ElementId: Read(() => part.Id.GetIdValue().ToString()),
                TypeId: Read(() => part.GetTypeId().GetIdValue().ToString()),
                TypeFamily: Read(() => typeFamily),
                TypeName: Read(() => typeName),
                ProductCode: Read(() => part.ProductCode),
                ProductListEntry: Read(() => part.ProductListEntry.ToString()),
                PartGuid: Read(() => part.PartGuid.ToString()),
                ServiceName: Read(() => part.ServiceName),
                ServiceId: Read(() => part.ServiceId.ToString()),
                Cid: Read(() => part.ItemCustomId.ToString()),
                IsStraight: straight,
                Description: Read(() => Galvoto.Revit.Fabrication.FabricationPartDisplayNameResolver.ResolveFittingDescription(part)),
                Classification: Read(() => Galvoto.Revit.Pipeline.RevitDataBuilder.ElementClassifier.Classify(part, straight == true ? Galvoto.Compute.Configuration.ElementGroup.FabricationDuct : Galvoto.Compute.Configuration.ElementGroup.FabricationDuctFitting)));
        }

        /// <summary>
        /// Renders the report as plain text. The sections come in a fixed order: the header counts,
        /// the identity summary, type details, family-name collisions, expanded conflicts,
        /// product-code collisions, per-element conflicts, and finally read failures, which appear
        /// only when there are any. Inputs are expected to be sorted already; this method re-sorts
        /// only the subgroups it builds itself.
        /// </summary>
        private static string BuildReport(
            Document document,
            View activeView,
            int allPartCount,
            IReadOnlyList<ProbeRow> fittingRows,
            IReadOnlyList<ProbeRow> readFailures,
            IReadOnlyList<IGrouping<(string ServiceName, string Cid), ProbeRow>> identities,
            IReadOnlyList<IGrouping<(string ServiceName, string Cid), ProbeRow>> conflicts,
            IReadOnlyList<IGrouping<(string ServiceName, string Cid, string TypeFamily), ProbeRow>> expandedDescriptionConflicts,
            IReadOnlyList<IGrouping<(string FamilyName, string ServiceName, string Cid, string TypeFamily), ProbeRow>> familyNameCollisions,
            IReadOnlyList<IGrouping<(bool IsStraight, string ServiceId, string Cid, string ProductCode), ProbeRow>> productCodeCollisions)
        {
            var builder = new StringBuilder();
            builder.AppendLine("=== GALVOTO FABRICATION DESCRIPTION PROBE ===");
            builder.AppendLine($"Exported at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine($"Document: {document.Title}");
            builder.AppendLine($"ActiveView: {activeView.Name}");
            builder.AppendLine("Scan scope: entire document");
            builder.AppendLine($"All fabrication parts scanned: {allPartCount}");
            builder.AppendLine($"Non-straight fitting parts: {fittingRows.Count}");
            builder.AppendLine($"Fitting identities: {identities.Count}");
            builder.AppendLine($"Conflicting description identities: {conflicts.Count}");
            builder.AppendLine($"Expanded description conflicts: {expandedDescriptionConflicts.Count}");
            builder.AppendLine($"Family-name collisions: {familyNameCollisions.Count}");
            builder.AppendLine($"Product-code collisions: {productCodeCollisions.Count}");
            builder.AppendLine($"IsAStraight read failures: {readFailures.Count}");
            builder.AppendLine();
            builder.AppendLine("IDENTITY SUMMARY");
            builder.AppendLine("================");
            // Each identity line reports its member count, distinct description count and distinct
            // type-id count, with both lists sorted ordinally. Descriptions are joined with " | "
            // and type ids with ", ".
            foreach (var identity in identities)
            {
                var descriptions = identity
                    .Select(row => row.Description)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(description => description, StringComparer.Ordinal)
                    .ToList();
                var typeIds = identity
                    .Select(row => row.TypeId)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(typeId => typeId, StringComparer.Ordinal)
                    .ToList();
                builder.AppendLine(
                    $"{identity.Key.ServiceName} / {identity.Key.Cid}: " +
                    $"members={identity.Count()} " +
                    $"descriptions={descriptions.Count} " +
                    $"type_ids={typeIds.Count}");
                builder.AppendLine($"  Descriptions: {string.Join(" | ", descriptions)}");
                builder.AppendLine($"  TypeIds: {string.Join(", ", typeIds)}");
            }
            builder.AppendLine();
            builder.AppendLine("FABRICATION TYPE DETAILS");
            builder.AppendLine("=======================");
            // The type id is an ordinal string, so "1000" sorts before "999". Family, name and
            // description come from the first row of each group only, while product codes and list
            // entries list every distinct value.
            foreach (var group in fittingRows.GroupBy(row => row.TypeId).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                var first = group.First();
                builder.AppendLine(
                    $"type_id={group.Key} " +
                    $"family={first.TypeFamily} " +
                    $"name={first.TypeName} " +
                    $"members={group.Count()} " +
                    $"product_codes={string.Join(" | ", group.Select(row => row.ProductCode).Distinct(StringComparer.Ordinal))} " +
                    $"product_list_entries={string.Join(" | ", group.Select(row => row.ProductListEntry).Distinct(StringComparer.Ordinal))} " +
                    $"part_guids={string.Join(" | ", group.Select(row => row.PartGuid).Distinct(StringComparer.Ordinal).Take(8))} " +
                    $"part_guid_count={group.Select(row => row.PartGuid).Distinct(StringComparer.Ordinal).Count()} " +
                    $"description={first.Description}");
            }
            builder.AppendLine();

            builder.AppendLine();
            builder.AppendLine("FAMILY-NAME COLLISIONS — PER-TYPE DETAILS");
            builder.AppendLine("==========================================");
            if (familyNameCollisions.Count == 0)
                builder.AppendLine("<none in the active view>");
            else
            {
                foreach (var collision in familyNameCollisions)
                {
                    builder.AppendLine();
                    builder.AppendLine(
                        $"IDENTITY: {collision.Key.FamilyName} / {collision.Key.ServiceName} / " +
                        $"CID {collision.Key.Cid} / family={collision.Key.TypeFamily}");
                    // Splits each collision by type id, so the report shows which concrete types
                    // share the family name and what descriptions each of them carries.
                    foreach (var typeGroup in collision.GroupBy(row => row.TypeId).OrderBy(group => group.Key, StringComparer.Ordinal))
                    {
                        var first = typeGroup.First();
                        builder.AppendLine(
                            $"  type_id={typeGroup.Key} " +
                            $"type_name={first.TypeName} " +
                            $"descriptions={string.Join(" | ", typeGroup.Select(row => row.Description).Distinct(StringComparer.Ordinal))} " +
                            $"members={typeGroup.Count()}");
                    }
                }
            }

            builder.AppendLine();
            builder.AppendLine("EXPANDED DESCRIPTION CONFLICTS");
            builder.AppendLine("=============================");
            // One line per group, listing the distinct descriptions in the order they first appear
            // rather than sorted.
            if (expandedDescriptionConflicts.Count == 0)
                builder.AppendLine("<none in the active view>");
            else
                foreach (var conflict in expandedDescriptionConflicts)
                    builder.AppendLine($"{conflict.Key.ServiceName} / CID {conflict.Key.Cid} / " +
                        $"family={conflict.Key.TypeFamily}: " +
                        string.Join(" | ", conflict.Select(row => row.Description).Distinct(StringComparer.Ordinal)));

            builder.AppendLine();
            builder.AppendLine("PRODUCT-CODE COLLISIONS — PER-TYPE DETAILS");
            builder.AppendLine("==========================================");
            if (productCodeCollisions.Count == 0)
                builder.AppendLine("<none in the active view>");
            else
            {
                foreach (var collision in productCodeCollisions)
                {
                    builder.AppendLine();
                    // The bool in the key is turned back into the same labels used for family-name
                    // collisions, so the two sections read alike.
                    builder.AppendLine(
                        $"IDENTITY: {(collision.Key.IsStraight ? "FabricationDuct" : "FabricationDuctFitting")} / " +
                        $"service_id={collision.Key.ServiceId} / CID {collision.Key.Cid} / " +
                        $"product_code={collision.Key.ProductCode}");
                    foreach (var typeGroup in collision.GroupBy(row => row.TypeId).OrderBy(group => group.Key, StringComparer.Ordinal))
                    {
                        var first = typeGroup.First();
                        builder.AppendLine(
                            $"  type_id={typeGroup.Key} family={first.TypeFamily} type_name={first.TypeName} " +
                            $"product_list_entries={string.Join(" | ", typeGroup.Select(row => row.ProductListEntry).Distinct(StringComparer.Ordinal))} " +
                            $"members={typeGroup.Count()}");
                    }
                }
            }

            builder.AppendLine();
            builder.AppendLine("CONFLICTING IDENTITIES — PER-ELEMENT DETAILS");
            builder.AppendLine("=============================================");
            if (conflicts.Count == 0)
            {
                builder.AppendLine("<none in the active view>");
            }
            else
            {
                foreach (var conflict in conflicts)
                {
                    builder.AppendLine();
                    builder.AppendLine($"IDENTITY: {conflict.Key.ServiceName} / {conflict.Key.Cid}");
                    // Element ids are sorted as strings, so "100" comes before "99"; the order is
                    // stable but not numeric.
                    foreach (var row in conflict.OrderBy(row => row.ElementId, StringComparer.Ordinal))
                    {
                        builder.AppendLine(
                            $"  element_id={row.ElementId} " +
                            $"type_id={row.TypeId} " +
                            $"service_id={row.ServiceId} " +
                            $"description={row.Description} " +
                            $"classifier={row.Classification}");
                    }
                }
            }

            // This section is left out entirely when every part's status was read.
            if (readFailures.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("ISASTRAIGHT READ FAILURES");
                builder.AppendLine("========================");
                foreach (var row in readFailures.OrderBy(row => row.ElementId, StringComparer.Ordinal))
                {
                    builder.AppendLine(
                        $"element_id={row.ElementId} service={row.ServiceName} cid={row.Cid} " +
                        $"type_id={row.TypeId} description={row.Description}");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Normalizes any read into a single line. Whitespace-only or empty results, including
        /// null, become "&lt;blank&gt;". Other values are trimmed and have CR and LF replaced by
        /// spaces, so no field can break the one-line-per-row layout. An exception becomes
        /// "&lt;error:TypeName: message&gt;", and its message is cleaned the same way.
        /// </summary>
        private static string Read(Func<string> read)
        {
            try
            {
                var value = read();
                return string.IsNullOrWhiteSpace(value) ? "<blank>" : value.Trim().Replace('\r', ' ').Replace('\n', ' ');
            }
            catch (Exception ex)
            {
                // The error marker starts with "<" just like "<blank>", and the product-code
                // filter in Execute relies on that prefix.
                return $"<error:{ex.GetType().Name}: {ex.Message.Replace('\r', ' ').Replace('\n', ' ')}>";
            }
        }

        /// <summary>
        /// Caps the dialog text at 1400 characters. A 5000-character report shows its first 1400
        /// characters followed by a truncation marker, while a report of 1400 characters or fewer
        /// is returned unchanged.
        /// </summary>
        private static string Preview(string report)
        {
            const int maxLength = 1400;
            return report.Length > maxLength
                ? report.Substring(0, maxLength) + "\n... [truncated]"
                : report;
        }
    }
}
