/*
 * Counts annotation elements in one view, or in the whole document when the view is null, and
 * formats the counts as fixed-width text. CountInView runs a separate collector per annotation
 * class. It splits IndependentTag instances into a fixed list of MEP tag categories plus one
 * "other" bucket. AnnotationCounts holds the result, derives totals, and can be summed with Add
 * starting from Empty to combine several views. AppendBreakdown prints the MEP categories in the
 * array's order, with zero counts included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Galvoto.Compute.Logging;
using System.Text;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Counts annotation elements (tags / dims / text / symbols) visible in a specific view.
/// View-scoped on purpose: project-wide counts include elements never placed in the view.
/// </summary>
internal static class AnnotationInventory
{
    /// <summary>
    /// Known MEP tag categories, presented in the order matching a typical MEP coordination report.
    /// Counts of 0 are printed verbatim.
    /// </summary>
    private static readonly (BuiltInCategory Cat, string Name)[] MepTagCategories =
    {
        (BuiltInCategory.OST_DuctTags,               "Duct"),
        (BuiltInCategory.OST_DuctFittingTags,        "DuctFitting"),
        (BuiltInCategory.OST_DuctAccessoryTags,      "DuctAccessory"),
        (BuiltInCategory.OST_DuctTerminalTags,       "AirTerminal"),
        (BuiltInCategory.OST_FlexDuctTags,           "FlexDuct"),
        (BuiltInCategory.OST_FabricationDuctworkTags,"FabricationDuctwork"),
        (BuiltInCategory.OST_MechanicalEquipmentTags,"MechanicalEquipment"),
        (BuiltInCategory.OST_PipeTags,               "Pipe"),
        (BuiltInCategory.OST_PipeFittingTags,        "PipeFitting"),
        (BuiltInCategory.OST_PipeAccessoryTags,      "PipeAccessory"),
        (BuiltInCategory.OST_DuctInsulationsTags,    "DuctInsulation"),
        (BuiltInCategory.OST_PipeInsulationsTags,    "PipeInsulation"),
    };

    /// <summary>
    /// Category ids are stored as long to match GetIdValue, so the tag loop can look them up
    /// directly.
    /// </summary>
    private static readonly HashSet<long> MepCategoryIds =
        new(MepTagCategories.Select(t => (long)t.Cat));

    /// <summary>
    /// Exposes the same array, in the same order the breakdown prints.
    /// </summary>
    public static IReadOnlyList<(BuiltInCategory Cat, string Name)> MepTagBreakdown => MepTagCategories;

    /// <summary>
    /// Count annotations placed in a specific view (the whole document when no view is given).
    /// </summary>
    public static AnnotationCounts CountInView(Document doc, View? view)
    {
        // Filters added to a collector stay on it, so each count starts from a fresh collector.
        FilteredElementCollector NewCollector() => view is null
            ? new FilteredElementCollector(doc)
            : new FilteredElementCollector(doc, view.Id);

        var tagEntries = NewCollector().OfClass(typeof(IndependentTag)).ToElements();

        var mepCounts = new Dictionary<long, int>();
        int otherTags = 0;
        int totalFetched = 0;
        foreach (var e in tagEntries)
        {
            totalFetched++;
            // A tag with no category gets long.MinValue, which matches no MEP id, so it lands in
            // the other bucket; every tag is counted once in totalFetched, so TotalTags equals the
            // MEP sum plus otherTags.
            var catId = e.Category?.Id.GetIdValue() ?? long.MinValue;
            if (MepCategoryIds.Contains(catId))
                mepCounts[catId] = mepCounts.GetValueOrDefault(catId) + 1;
            else
                otherTags++;
        }

        // Any SpotDimension returned by the Dimension filter is dropped here, so spot dimensions
        // are counted only by the next line.
        int permDims = NewCollector().OfClass(typeof(Dimension)).Count(e => e is not SpotDimension);
        int spotDims = NewCollector().OfClass(typeof(SpotDimension)).GetElementCount();
        int textNotes = NewCollector().OfClass(typeof(TextNote)).GetElementCount();

        // Element types are skipped, and the type check keeps only AnnotationSymbol instances out
        // of all family instances.
        int annoSym = NewCollector().OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType()
            .Count(e => e is AnnotationSymbol);

        return new AnnotationCounts(
            TotalTags: totalFetched,
            MepTagCounts: mepCounts,
            OtherTagCount: otherTags,
            PermanentDimensions: permDims,
            SpotDimensions: spotDims,
            TextNotes: textNotes,
            AnnotationSymbols: annoSym);
    }

    /// <summary>
    /// Shared human-facing formatter for an annotation breakdown.
    /// </summary>
    public static void AppendBreakdown(StringBuilder sb, AnnotationCounts counts, string indent = "  ")
    {
        sb.AppendLine($"{indent}Tags (MEP)");

        // Only the listed categories are summed, and CountInView stores no other keys, so this
        // subtotal matches the MEP share of TotalTags.
        int mepTotal = 0;

        foreach (var (cat, name) in MepTagCategories)
        {
            int n = counts.MepTagCounts.GetValueOrDefault((long)cat);
            mepTotal += n;
            // Pads the name left-aligned to 22 characters and the count right-aligned to 6; for
            // example, Pipe with 3 prints "Pipe" followed by padding and "     3".
            sb.AppendLine($"{indent}  {name,-22} {n,6}");
        }

        sb.AppendLine($"{indent}  {"(MEP subtotal)",-22} {mepTotal,6}");
        sb.AppendLine();
        sb.AppendLine($"{indent}  {"Other Tags",-22} {counts.OtherTagCount,6}   (keynote, multi-cat, arch, etc.)");
        sb.AppendLine();
        sb.AppendLine($"{indent}  {"Tags TOTAL",-22} {counts.TotalTags,6}");
        sb.AppendLine();
        sb.AppendLine($"{indent}  {"Dimensions",-22} {counts.TotalDimensions,6}   (permanent={counts.PermanentDimensions}, spot={counts.SpotDimensions})");
        sb.AppendLine($"{indent}  {"Text Notes",-22} {counts.TextNotes,6}");
        sb.AppendLine($"{indent}  {"Annotation Symbols",-22} {counts.AnnotationSymbols,6}");
    }
}

/// <summary>
/// View-scoped annotation snapshot. TotalTags covers ALL IndependentTag instances visible in the view.
/// MepTagCounts is the MEP subset keyed by OST category id.
/// </summary>
public sealed record AnnotationCounts(
    int TotalTags,
    IReadOnlyDictionary<long, int> MepTagCounts,
    int OtherTagCount,
    int PermanentDimensions,
    int SpotDimensions,
    int TextNotes,
    int AnnotationSymbols)
{
    public int TotalDimensions => PermanentDimensions + SpotDimensions;

    public int GrandTotal => TotalTags + TotalDimensions + TextNotes + AnnotationSymbols;

    /// <summary>
    /// Copies a's dictionary, so neither input is changed, then adds b's values per key; for
    /// example, a {Pipe:2} plus b {Pipe:3, Duct:1} gives {Pipe:5, Duct:1}.
    /// </summary>
    public static AnnotationCounts Add(AnnotationCounts a, AnnotationCounts b)
    {
        var mepCounts = a.MepTagCounts.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        foreach (var kvp in b.MepTagCounts)
            mepCounts[kvp.Key] = mepCounts.GetValueOrDefault(kvp.Key) + kvp.Value;

        return new AnnotationCounts(
            TotalTags: a.TotalTags + b.TotalTags,
            MepTagCounts: mepCounts,
            OtherTagCount: a.OtherTagCount + b.OtherTagCount,
            PermanentDimensions: a.PermanentDimensions + b.PermanentDimensions,
            SpotDimensions: a.SpotDimensions + b.SpotDimensions,
            TextNotes: a.TextNotes + b.TextNotes,
            AnnotationSymbols: a.AnnotationSymbols + b.AnnotationSymbols);
    }

    /// <summary>
    /// Serves as the starting value when summing counts with Add; Add copies a's dictionary, so
    /// this shared instance is never modified.
    /// </summary>
    public static AnnotationCounts Empty { get; } = new(
        0, new Dictionary<long, int>(), 0, 0, 0, 0, 0);
}
