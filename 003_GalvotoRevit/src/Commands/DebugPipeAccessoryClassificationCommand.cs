/*
 * Lets the user pick pipe accessories and places a text note beside each one, describing how the
 * configuration classifies it. Execute reloads the config, opens a Revit context scope and
 * collects the picked elements through a filter that accepts only the pipe accessory category.
 * Inside one transaction it then builds a note for each element with BuildClassificationNote,
 * positions it with ResolveNotePosition and creates it with TryCreateTextNote. The instance name
 * comes from the config mapping index first, and from the name matcher only when that yields
 * exactly one bound name; that name selects the behavior definition shown in the note.
 */
namespace Galvoto.Revit.Commands;

using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.NameMatching;
using Galvoto.Compute.Logging;
using Galvoto.Revit;
using Galvoto.Revit.Runtime;

/// <summary>
/// Debug command: select pipe accessories in the document and write their config
/// classification (ElementGroup, mapped InstanceName, geometry/convention/content
/// behaviors) as Revit text notes above the selection.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugPipeAccessoryClassificationCommand : IExternalCommand
{
    /// <summary>
    /// Offset in Revit internal units (feet), added to the element's bounding-box center and also
    /// used as the step for staggering notes.
    /// </summary>
    private const double LabelOffsetFeet = 1.0;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var host = GalvotoApplication.EnsureServices();
            var config = host.GetRequiredService<IConfigService>();
            // Reloaded on every run, so the MappingIndex read in the loop is the freshly reloaded
            // one.
            config.Reload();

            var scopeFactory = host.GetRequiredService<IRevitContextScopeFactory>();
            var accessor = host.GetRequiredService<IRevitContextAccessor>();

            // The scope stays open until the method returns, so GetRequiredContext and everything
            // after it run inside it.
            using var scope = scopeFactory.BeginScope(new RevitCommandContext(commandData.Application));
            var ctx = accessor.GetRequiredContext();
            var doc = ctx.Document ?? throw new System.InvalidOperationException(
                $"{nameof(DebugPipeAccessoryClassificationCommand)}: no active document.");
            // The active view needs the UI document, and it is checked first, so a missing UI
            // document is reported as "no active view".
            var view = ctx.UiDocument?.ActiveView
                       ?? throw new System.InvalidOperationException(
                           $"{nameof(DebugPipeAccessoryClassificationCommand)}: no active view.");
            var uiDoc = ctx.UiDocument ?? throw new System.InvalidOperationException(
                $"{nameof(DebugPipeAccessoryClassificationCommand)}: no active UI document.");

            var selectedIds = new List<ElementId>();

            try
            {
                // Pressing Escape makes PickObjects throw OperationCanceledException, which is
                // caught below and turned into Cancelled.
                var refs = uiDoc.Selection.PickObjects(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    new PipeAccessorySelectionFilter(),
                    "Select pipe accessories to classify, then click Finish.");
                selectedIds = refs.Select(r => r.ElementId).ToList();
            }
            catch (OperationCanceledException)
            {
                return Result.Cancelled;
            }

            // Clicking Finish with nothing picked gives an empty list rather than an exception.
            if (selectedIds.Count == 0)
            {
                TaskDialog.Show("Galvoto Debug Pipe Accessories", "No pipe accessories selected.");
                return Result.Cancelled;
            }

            // Looked up before the transaction starts, so a project without text note types fails
            // without opening one.
            var textNoteTypeId = GetSmallestTextNoteTypeId(doc);
            if (textNoteTypeId == ElementId.InvalidElementId)
            {
                TaskDialog.Show("Galvoto Debug Pipe Accessories", "No text note type found in project.");
                return Result.Failed;
            }

            // Notes sit at the elevation of a plan view's level, for example Z = 10 when the level
            // is at 10 ft; any other view uses 0.
            var zFeet = view is ViewPlan vp && vp.GenLevel is { } level
                ? level.Elevation
                : 0.0;
            var count = 0;
            // noteIndex advances once per resolved element even when note creation fails, while
            // count tracks only notes that were actually created.
            var noteIndex = 0;

            using var tx = new Transaction(doc, "Galvoto - Debug Pipe Accessory Classification");
            tx.Start();

            foreach (var elementId in selectedIds)
            {
                var element = doc.GetElement(elementId);
                // Ids that no longer resolve are skipped before noteIndex is incremented.
                if (element is null) continue;

                var note = BuildClassificationNote(doc, element, config.MappingIndex);
                var position = ResolveNotePosition(element, view, zFeet, noteIndex++);

                if (TryCreateTextNote(doc, view, position, note, textNoteTypeId))
                    count++;
            }

            // All notes are committed together. If an exception leaves the loop, the transaction
            // is disposed uncommitted and Revit rolls it back.
            tx.Commit();

            TaskDialog.Show(
                "Galvoto Debug Pipe Accessories",
                $"Created {count.ToString()} Revit text note(s) with pipe accessory classification info.");

            return Result.Succeeded;
        }
        catch (OperationCanceledException)
        {
            // Cancellation raised after the pick is still reported as Cancelled, not as a failure.
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            Logger.Error($"Debug Pipe Accessory Classification: {ex.Message}");
            // The message out parameter is what Revit reports to the user for a Failed result; the
            // dialog repeats it.
            message = $"Debug Pipe Accessory Classification failed: {ex.Message}";
            TaskDialog.Show("Galvoto", message);
            return Result.Failed;
        }
    }

    private static string BuildClassificationNote(
        Document doc,
        Element element,
        IReadOnlyDictionary<(ElementGroup Group, string Family, string Type), ResolvedMapping> mappingIndex)
    {
        var (family, type) = GetFamilyAndTypeName(element, doc);
        var mappedName = LookupMapping(family, type, mappingIndex);
        var category = element.Category?.Name ?? "<none>";
        // For category ids outside the enum's named values, ToString prints the number instead of
        // a name.
        var builtInCatLabel = element.Category is { } c
            ? unchecked((BuiltInCategory)c.Id.GetIdValue()).ToString()
            : "<none>";

        // Only one family/type pair is passed, so only the first result is used.
        var nameMatch = ElementInstanceNameMatcher.Match(
            ElementGroup.PipeAccessory,
            [new ElementTypeName(family, type)],
            DefaultNameVocabulary.Instance)
            .FirstOrDefault();

        // A Bound outcome shows just the names; any other outcome is prefixed with its name, as in
        // "<Outcome>:A,B".
        var nameMatchLabel = nameMatch is null
            ? "<none>"
            : nameMatch.Outcome == NameMatchOutcome.Bound
                ? string.Join(",", nameMatch.MatchedInstanceNames)
                : $"{nameMatch.Outcome.ToString()}:{string.Join(",", nameMatch.MatchedInstanceNames)}";

        // A config mapping wins. Otherwise a Bound match with names [X] gives X, but [X,Y] gives
        // null.
        var finalInstanceName = mappedName
            ?? ((nameMatch?.Outcome == NameMatchOutcome.Bound && nameMatch.MatchedInstanceNames.Count == 1)
                ? nameMatch.MatchedInstanceNames[0]
                : null);

        var behaviorDef = finalInstanceName is not null
            ? InstanceBehaviorRegistry.GetDefinition(ElementGroup.PipeAccessory, finalInstanceName)
            : null;

        var contentLabel = behaviorDef is null
            ? "<none>"
            : string.Join(",", behaviorDef.SupportedContentTypes.OrderBy(type => type.ToString()));

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"pa {element.Id.GetIdValue().ToString()}");
        sb.AppendLine($"group: {ElementGroup.PipeAccessory.ToString()}");
        sb.AppendLine($"category: {category} ({builtInCatLabel})");
        sb.AppendLine($"family: {family}");
        sb.AppendLine($"type: {type}");
        sb.AppendLine($"mapped: {mappedName ?? "<none>"}");
        sb.AppendLine($"nameMatch: {nameMatchLabel}");
        sb.AppendLine($"instance: {finalInstanceName ?? "<none>"}");
        sb.AppendLine($"geometryBehavior: {behaviorDef?.GeometryBehavior.ToString() ?? "<none>"}");
        sb.AppendLine($"conventionBehavior: {behaviorDef?.ConventionBehavior.ToString() ?? "<none>"}");
        sb.AppendLine($"allowsInterior: {behaviorDef?.PlacementSemantics.AllowsOwnInteriorPlacement.ToString() ?? "<none>"}");
        sb.AppendLine($"content: {contentLabel}");
        return sb.ToString();
    }

    private static string? LookupMapping(
        string familyName,
        string typeName,
        IReadOnlyDictionary<(ElementGroup Group, string Family, string Type), ResolvedMapping> mappingIndex)
    {
        // A null index or a blank family gives no mapping.
        if (mappingIndex is null || string.IsNullOrWhiteSpace(familyName)) return null;

        // The exact family/type key is tried first; then a "*" type entry covers the whole family.
        // For example, ("Valve","DN50") missing but ("Valve","*") present returns the wildcard's
        // InstanceName.
        if (mappingIndex.TryGetValue((ElementGroup.PipeAccessory, familyName, typeName), out var mapping))
            return mapping.InstanceName;

        if (mappingIndex.TryGetValue((ElementGroup.PipeAccessory, familyName, "*"), out var familyWild))
            return familyWild.InstanceName;

        return null;
    }

    private static (string Family, string Type) GetFamilyAndTypeName(Element element, Document doc)
    {
        var family = string.Empty;
        var type = string.Empty;

        // -1 is the invalid id value, which elements without a type return. The family then falls
        // back to the category name, so the lookup still has a key, while the type stays empty.
        if (element.GetTypeId() is { } typeId && typeId.GetIdValue() != -1L
            && doc.GetElement(typeId) is ElementType et)
        {
            family = et.FamilyName ?? string.Empty;
            type = et.Name ?? string.Empty;
        }

        if (string.IsNullOrEmpty(family))
            family = element.Category?.Name ?? "Unknown";

        return (family, type);
    }

    // ── Geometry helpers ──────────────────────────────────────────────────────

    private static XYZ ResolveNotePosition(Element element, View view, double zFeet, int index)
    {
        // The view-specific box is tried first, then the model box for elements that have none in
        // this view.
        var bb = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
        if (bb is null)
            return new XYZ(LabelOffsetFeet * (index + 1), LabelOffsetFeet, zFeet);

        // The Y offset cycles through 1 to 4 ft by index (index 5 gives 5 % 4 + 1 = 2 ft), so
        // notes for nearby elements don't land on the same point.
        var center = (bb.Min + bb.Max) * 0.5;
        return new XYZ(
            center.X + LabelOffsetFeet,
            center.Y + LabelOffsetFeet * (index % 4 + 1),
            zFeet);
    }

    // ── Revit API wrappers ────────────────────────────────────────────────────

    private static bool TryCreateTextNote(
        Document doc, View view, XYZ position, string text, ElementId textNoteTypeId)
    {
        try
        {
            // Any creation failure is swallowed and returns false, so it is left out of count and
            // the remaining notes are still created.
            TextNote.Create(doc, view.Id, position, text, textNoteTypeId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static ElementId GetSmallestTextNoteTypeId(Document doc)
    {
        // Types are sorted by TEXT_SIZE ascending, and types missing that parameter sort last via
        // MaxValue. When no type exists, FirstOrDefault gives null, which becomes
        // InvalidElementId.
        return new FilteredElementCollector(doc)
                   .OfClass(typeof(TextNoteType))
                   .Cast<TextNoteType>()
                   .OrderBy(t => t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
                   .Select(t => t.Id)
                   .FirstOrDefault()
               ?? ElementId.InvalidElementId;
    }

    private sealed class PipeAccessorySelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            // Elements without a category compare null to the id and are rejected.
            return element.Category?.Id?.GetIdValue() == (long)BuiltInCategory.OST_PipeAccessory;
        }

        /// <summary>
        /// Returns false for every reference, since picking is done by whole element with
        /// ObjectType.Element.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
