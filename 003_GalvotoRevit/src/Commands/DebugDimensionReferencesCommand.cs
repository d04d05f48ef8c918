/*
 * Writes a text dump of dimensions to a fixed file in the temp folder, then logs where it went. It
 * uses only the selected dimensions if the selection holds any, and otherwise every dimension
 * owned by the active view. For each dimension it writes the id, the value text and the line
 * geometry. For each reference it resolves the element, following into the linked document when
 * the reference points through a link instance. It then records category, id, name, reference
 * type, stable representation and a bounding box in host coordinates, with every point printed in
 * millimetres.
 */
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Commands;

/// <summary>Debug helper: dumps every dimension in the active view (or selection) with the
/// identity, category, type, and bounding box of each anchored reference — to find which
/// geometry a rejected or relocated dimension was tied to.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class DebugDimensionReferencesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        UIDocument ui = data.Application.ActiveUIDocument;
        Document document = ui.Document;
        View view = document.ActiveView;

        // Non-dimension elements in the selection are dropped, so a selection with no dimensions
        // falls back to the whole view.
        var selectedDimensions = ui.Selection.GetElementIds()
            .Select(document.GetElement).OfType<Dimension>().ToList();
        List<Dimension> dimensions = selectedDimensions.Count > 0
            ? selectedDimensions
            : new FilteredElementCollector(document, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();

        var sb = new StringBuilder($"view={view.Name} dimensions={dimensions.Count} selected={selectedDimensions.Count > 0}\n");
        foreach (Dimension dimension in dimensions)
        {
            var line = dimension.Curve as Line;
            // When ValueString is null, the value of each segment is joined with " | " instead.
            sb.Append($"\nDimension {dimension.Id.GetIdValue()} value={dimension.ValueString ?? string.Join(" | ", dimension.Segments.Cast<DimensionSegment>().Select(s => s.ValueString))}");
            // An unbound line has no endpoints, so its origin and direction are printed instead; a
            // curve that is not a Line gets neither.
            if (line != null && line.IsBound)
                sb.Append($" line={P(line.GetEndPoint(0))}->{P(line.GetEndPoint(1))}");
            else if (line != null)
                sb.Append($" origin={P(line.Origin)} dir={P(line.Direction)}");
            sb.Append('\n');
            foreach (Reference reference in dimension.References)
            {
                Element element = document.GetElement(reference.ElementId);
                string owner = "host";
                Element geometryElement = element;
                Transform transform = Transform.Identity;
                // Only references carrying a linked element id are followed into the link; an
                // unloaded link gives a null link document, so geometryElement becomes null and
                // prints as "?".
                if (element is RevitLinkInstance linkInstance && reference.LinkedElementId != ElementId.InvalidElementId)
                {
                    owner = $"link {linkInstance.Name} [{linkInstance.Id.GetIdValue()}]";
                    geometryElement = linkInstance.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                    // The total transform maps link coordinates into the host, so the box can be
                    // compared with the dimension's own line.
                    transform = linkInstance.GetTotalTransform();
                }

                // Passing null requests the model bounding box rather than one for a specific
                // view.
                BoundingBoxXYZ box = geometryElement?.get_BoundingBox(null);
                // Only the Min and Max corners are transformed, so for a rotated link the pair is
                // not the element's axis-aligned extent in the host.
                string bounds = box == null ? "" : $" box={P(transform.OfPoint(box.Min))}..{P(transform.OfPoint(box.Max))}";
                sb.Append($"  ref {owner}: {geometryElement?.Category?.Name ?? "?"} {geometryElement?.Id.GetIdValue()} '{geometryElement?.Name}' type={reference.ElementReferenceType} stable={Stable(reference, document)}{bounds}\n");
            }
        }

        // The same file name is overwritten on every run.
        string path = Path.Combine(Path.GetTempPath(), "galvoto-dimension-refs.txt");
        File.WriteAllText(path, sb.ToString());
        Logger.Info($"DebugDimensionReferences: {dimensions.Count} dimensions written to {path}");
        return Result.Succeeded;
    }

    /// <summary>
    /// Converts Revit's internal feet to whole millimetres using 304.8; for example, X=1.0 prints
    /// as 305.
    /// </summary>
    private static string P(XYZ p) => $"({p.X * 304.8:0},{p.Y * 304.8:0},{p.Z * 304.8:0})";
    /// <summary>
    /// Exceptions are turned into the exception type name, so one unconvertible reference does not
    /// abort the whole dump.
    /// </summary>
    private static string Stable(Reference reference, Document document)
    { try { return reference.ConvertToStableRepresentation(document); } catch (Exception ex) { return $"<{ex.GetType().Name}>"; } }
}
