/*
 * Lets the user pick generic model elements in Revit and labels each one with a text note in the
 * active view. Each note lists the element's category, family and type, plus the behavior
 * definition registered for the generic model group. Execute first opens a context scope and reads
 * the document and view from it. It then collects the selection through a category filter and
 * picks the text note type with the smallest text size. All notes are created in one transaction,
 * each placed from the element's bounding box or from a fallback position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for the command, so Execute starts its own
    /// before creating notes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DebugGenericModelClassificationCommand : IExternalCommand
    {
        /// <summary>
        /// Revit's internal length unit is feet, so this is a one-foot step in model coordinates.
        /// </summary>
        private const double LabelOffsetFeet = 1.0;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                IServiceProvider services = GalvotoApplication.EnsureServices();
                IRevitContextScopeFactory scopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
                IRevitContextAccessor accessor = services.GetRequiredService<IRevitContextAccessor>();

                // The scope has to be open before GetRequiredContext is called on the accessor,
                // and it is disposed when the using block exits.
                using (scopeFactory.BeginScope(new RevitCommandContext(commandData.Application)))
                {
                    RevitCommandContext context = accessor.GetRequiredContext();
                    Document doc = context.Document
                        ?? throw new InvalidOperationException("DebugGenericModelClassificationCommand: no active document.");
                    View view = context.UiDocument?.ActiveView
                        ?? throw new InvalidOperationException("DebugGenericModelClassificationCommand: no active view.");
                    UIDocument uiDoc = context.UiDocument
                        ?? throw new InvalidOperationException("DebugGenericModelClassificationCommand: no active UI document.");

                    ICollection<ElementId> selectedIds;
                    try
                    {
                        // The filter limits what can be picked to generic model elements. Pressing
                        // Escape throws OperationCanceledException, which the catch below turns
                        // into Cancelled.
                        selectedIds = uiDoc.Selection
                            .PickObjects(
                                ObjectType.Element,
                                new GenericModelSelectionFilter(),
                                "Select generic models to classify, then click Finish.")
                            .Select(r => r.ElementId)
                            .ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    // This is reached when the user clicks Finish without picking anything.
                    if (selectedIds.Count == 0)
                    {
                        TaskDialog.Show("Galvoto Debug Generic Models", "No generic models selected.");
                        return Result.Cancelled;
                    }

                    // Use the active plan level elevation as the text note z.
                    double zFeet = (view is ViewPlan plan ? plan.GenLevel?.Elevation : null) ?? 0.0;

                    // Find the smallest text note type by TEXT_SIZE.
                    ElementId noteTypeId = GetSmallestTextNoteTypeId(doc);
                    // GetSmallestTextNoteTypeId returns InvalidElementId when the project has no
                    // TextNoteType, and TextNote.Create needs a real type.
                    if (noteTypeId == ElementId.InvalidElementId)
                    {
                        TaskDialog.Show("Galvoto Debug Generic Models",
                            "No text note type found in project.");
                        return Result.Failed;
                    }

                    int createdNotes = 0;
                    // This index advances only for elements that resolve, because the null check
                    // below skips to the next id before ResolveNotePosition is called.
                    int noteColumn = 0;

                    using Transaction tx = new(doc, "Galvoto - Debug Generic Model Classification");
                    // If anything throws before Commit, the using disposes the uncommitted
                    // transaction and Revit rolls back every note created so far.
                    tx.Start();

                    foreach (ElementId id in selectedIds)
                    {
                        Element? element = doc.GetElement(id);
                        if (element == null) continue;

                        string noteText = BuildClassificationNote(doc, element);
                        XYZ notePosition = ResolveNotePosition(element, view, zFeet, noteColumn++);

                        // Notes whose creation fails are left out of the count shown to the user,
                        // so it can be lower than the number selected.
                        if (TryCreateTextNote(doc, view, notePosition, noteText, noteTypeId))
                            createdNotes++;
                    }

                    tx.Commit();

                    TaskDialog.Show(
                        "Galvoto Debug Generic Models",
                        $"Created {createdNotes} Revit text note(s) with generic model classification info.");

                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // This catches a cancellation raised outside the selection's own try block and
                // reports it as a cancel instead of a failure.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // An error is logged, shown in a dialog and also returned through the message
                // parameter, which Revit displays.
                Logger.Error($"Debug Generic Model Classification: {ex.Message}");
                message = $"Debug Generic Model Classification failed: {ex.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        private static string BuildClassificationNote(Document doc, Element element)
        {
            (string family, string type) = GetFamilyAndTypeName(element, doc);
            // Group and instance are fixed, so every element gets the same registry lookup. Only
            // the category, family, type and id lines differ between notes.
            const Galvoto.Compute.Configuration.ElementGroup group = Galvoto.Compute.Configuration.ElementGroup.GenericModel;
            const string instance = "General";

            Galvoto.Compute.Configuration.InstanceBehaviorDefinition? definition =
                InstanceBehaviorRegistry.GetDefinition(group, instance);

            // Sorting by the enum name gives a stable, alphabetical comma-separated list whatever
            // order the definition stores its content types in.
            string supportedContents =
                definition == null
                    ? "<none>"
                    : string.Join(",", definition.SupportedContentTypes.OrderBy(contentType => contentType.ToString()));

            string categoryName = element.Category?.Name ?? "<none>";
            // The category id value is cast to BuiltInCategory. A generic model prints
            // "OST_GenericModel", while a value with no matching enum member prints as its number.
            string categoryToken = element.Category is { } cat
                ? ((BuiltInCategory)cat.Id.GetIdValue()).ToString()
                : "<none>";

            StringBuilder sb = new();
            sb.AppendLine($"gm {element.Id.GetIdValue()}");
            sb.AppendLine($"group: {group}");
            sb.AppendLine($"category: {categoryName} ({categoryToken})");
            sb.AppendLine($"family: {family}");
            sb.AppendLine($"type: {type}");
            sb.AppendLine($"instance: {instance}");
            sb.AppendLine($"geometryBehavior: {definition?.GeometryBehavior.ToString() ?? "<none>"}");
            sb.AppendLine($"conventionBehavior: {definition?.ConventionBehavior.ToString() ?? "<none>"}");
            sb.AppendLine($"content: {supportedContents}");
            return sb.ToString();
        }

        private static (string Family, string Type) GetFamilyAndTypeName(Element element, Document doc)
        {
            string family = string.Empty;
            string type = string.Empty;

            ElementId typeId = element.GetTypeId();
            // Elements without a type return InvalidElementId, so both the family and type lookups
            // are skipped for them.
            if (typeId != null && typeId.GetIdValue() != ElementId.InvalidElementId.GetIdValue())
            {
                if (doc.GetElement(typeId) is ElementType elementType)
                {
                    family = elementType.FamilyName ?? string.Empty;
                    type = elementType.Name ?? string.Empty;
                }
            }

            // When no family name is found, the category name is used instead, then "Unknown". The
            // type name stays empty in that case.
            if (string.IsNullOrEmpty(family))
                family = element.Category?.Name ?? "Unknown";

            return (family, type);
        }

        /// <summary>
        /// Returns the best XYZ position for the classification text note.
        /// Prefers a point 1 ft to the right of the element centroid, staggered upwards,
        /// at the given elevation. Falls back to arithmetic offset when bounding box is unavailable.
        /// </summary>
        private static XYZ ResolveNotePosition(Element element, View view, double zFeet, int index)
        {
            // The view-specific box is tried first. Passing null falls back to the element's model
            // bounding box.
            BoundingBoxXYZ? bb = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);

            if (bb != null)
            {
                XYZ centroid = (bb.Min + bb.Max) * 0.5;
                // The Y offset cycles 1, 2, 3, 4 ft with the index. For example, centroid (10, 20,
                // 3) at index 5 gives 5 % 4 + 1 = 2, so the note goes at (11, 22, zFeet).
                return new XYZ(centroid.X + LabelOffsetFeet, centroid.Y + LabelOffsetFeet * (index % 4 + 1), zFeet);
            }

            // Arithmetic fallback: stack notes along X in the view origin area.
            return new XYZ(LabelOffsetFeet * (index + 1), 1.0, zFeet);
        }

        private static bool TryCreateTextNote(
            Document doc,
            View activeView,
            XYZ position,
            string text,
            ElementId textNoteTypeId)
        {
            try
            {
                // Any exception from creation is swallowed here, and the caller sees only false.
                TextNote.Create(doc, activeView.Id, position, text, textNoteTypeId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static ElementId GetSmallestTextNoteTypeId(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .OrderBy(t =>
                {
                    // Types without a TEXT_SIZE parameter sort as double.MaxValue, so they are
                    // chosen only if no type has a size.
                    var p = t.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.TEXT_SIZE);
                    return p?.AsDouble() ?? double.MaxValue;
                })
                .Select(t => t.Id)
                .FirstOrDefault() ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
        }

        private sealed class GenericModelSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element element)
            {
                // A null category makes the left side null, which compares unequal to the long
                // value and excludes the element.
                return element.Category?.Id?.GetIdValue() == (long)BuiltInCategory.OST_GenericModel;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Refusing every reference means only whole elements can be picked, never faces,
                // edges or points.
                return false;
            }
        }
    }
}
