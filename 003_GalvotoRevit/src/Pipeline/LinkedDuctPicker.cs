/*
 * Supports picking host and linked MEP elements for tagging, limited to elements whose family and
 * type the active mapping covers. MappedElementSelectionFilter answers the mapping question for an
 * element in its own document. LinkedDuctPicker reads a plan for each supplied link the host view
 * can show, keyed by link instance id. It uses those plans both to filter the pick prompt and to
 * record each pick's linked view. LinkedCropFilter then drops linked picks whose transformed
 * bounding box lies outside the host view's crop.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Pipeline;

/// <summary>Lets the user pick only host elements whose family and type the active mapping tags.</summary>
internal sealed class MappedElementSelectionFilter : ISelectionFilter
{
    private readonly IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> _mappingIndex;

    private MappedElementSelectionFilter(IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mappingIndex)
    {
        _mappingIndex = mappingIndex;
    }

    public static MappedElementSelectionFilter FromMappingIndex(
        IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mappingIndex) => new(mappingIndex);

    public bool AllowElement(Element element) => IsMapped(element, element.Document);

    /// <summary>
    /// Only whole elements can be picked, never sub-element references.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => false;

    /// <summary>True when the element's group (fabrication fittings resolved from their part) has a mapping for its family and type.</summary>
    internal bool IsMapped(Element element, Document document)
    {
        // Elements whose group cannot be resolved are never selectable.
        if (RevitDataBuilder.ElementGroupResolver.GetGroup(element) is not { } group)
        {
            return false;
        }

        var (familyName, typeName) = RevitDataBuilder.NameResolver.GetFamilyAndTypeName(element, document);
        // The tagging group is tried first and then the plain group, so a mapping under either one
        // makes the element selectable.
        var taggingGroup = RevitDataBuilder.ResolveSelectedTaggingGroup(group, element);
        return MappingIndexLookup.HasElementMapping(_mappingIndex, taggingGroup, familyName, typeName)
            || MappingIndexLookup.HasElementMapping(_mappingIndex, group, familyName, typeName);
    }
}

/// <summary>
/// Picks mapped elements inside the preselected links that the active plan can read (shown By Host View, By Linked
/// View or Custom), keeping with each pick the linked view its link is shown through.
/// </summary>
internal sealed class LinkedDuctPicker
{
    private readonly Dictionary<long, LinkedDuctPlan> _plans = new();
    private readonly MappedElementSelectionFilter _mapped;

    public LinkedDuctPicker(
        View hostView,
        List<RevitLinkInstance> links,
        IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mappingIndex)
    {
        // Links whose plan cannot be read are left out. They cannot be picked, Pick ignores
        // references into them, and SupportedLinkCount counts only the readable ones.
        foreach (var link in links)
        {
            if (LinkedDuctPlan.TryRead(link, hostView, out var plan) && plan is not null)
            {
                _plans[link.Id.GetIdValue()] = plan;
            }
        }

        _mapped = MappedElementSelectionFilter.FromMappingIndex(mappingIndex);
    }

    public int SupportedLinkCount => _plans.Count;

    public IReadOnlyList<LinkedElementPick> Pick(Selection selection)
    {
        // A user cancel surfaces from PickObjects as Revit's OperationCanceledException, and this
        // method does not catch it.
        var references = selection.PickObjects(ObjectType.LinkedElement, new LinkedFilter(this), "Select linked elements to tag");
        var picks = new List<LinkedElementPick>();
        var seen = new HashSet<ElementKey>();
        foreach (var reference in references)
        {
            var instanceId = reference.ElementId.GetIdValue();
            // References whose link has no plan are skipped here as well as in the filter, so only
            // links with a plan reach the result.
            if (!_plans.TryGetValue(instanceId, out var plan))
            {
                continue;
            }

            var key = ElementKey.Linked(instanceId, reference.LinkedElementId.GetIdValue());
            // The same linked element picked twice yields a single pick.
            if (seen.Add(key))
            {
                // A plan without a linked view records an invalid element id.
                picks.Add(new LinkedElementPick(key, plan.LinkedView?.Id ?? ElementId.InvalidElementId));
            }
        }

        return picks;
    }

    private sealed class LinkedFilter(LinkedDuctPicker picker) : ISelectionFilter
    {
        public bool AllowElement(Element element) =>
            element is RevitLinkInstance && picker._plans.ContainsKey(element.Id.GetIdValue());

        /// <summary>
        /// The linked element is looked up and checked for a mapping in the link's own document,
        /// because family and type names come from there.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) =>
            picker._plans.TryGetValue(reference.ElementId.GetIdValue(), out var plan)
            && plan.Source.GetElement(reference.LinkedElementId) is { } linked
            && picker._mapped.IsMapped(linked, plan.Source);
    }
}

/// <summary>Keeps the linked elements whose plan footprint lies inside the host view's crop.</summary>
internal static class LinkedCropFilter
{
    public static HashSet<ElementKey> InsideCrop(Document document, PlacementCropBoundary crop, IReadOnlyCollection<ElementKey> linked)
    {
        var kept = new HashSet<ElementKey>();
        foreach (var key in linked)
        {
            // Host keys always pass; only linked keys are tested against the crop.
            if (!key.IsLinked)
            {
                kept.Add(key);
                continue;
            }

            if (crop.IsUncropped)
            {
                kept.Add(key);
                continue;
            }

            // A key is dropped when its link instance is gone, the link document is not loaded,
            // the element is missing, or the element has no bounding box.
            if (document.GetElement(key.LinkInstanceId.CreateElementId()) is not RevitLinkInstance link
                || link.GetLinkDocument()?.GetElement(key.ElementId.CreateElementId()) is not { } element
                || element.get_BoundingBox(null) is not { } box)
            {
                continue;
            }

            // Both box corners are moved into host coordinates, and the rectangle is rebuilt from
            // the smaller and larger value of each axis, because a rotation can swap them. Under a
            // 180° turn, corners (0,0) and (2,1) become (0,0) and (-2,-1), giving a rectangle from
            // (-2,-1) to (0,0) before the millimetre conversion.
            var transform = link.GetTotalTransform();
            var min = transform.OfPoint(box.Min).ToMmPoint();
            var max = transform.OfPoint(box.Max).ToMmPoint();
            var rect = new Galvoto.Compute.Placement.Math.Rect2D(
                Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Max(min.X, max.X), Math.Max(min.Y, max.Y));
            if (crop.Overlaps(rect))
            {
                kept.Add(key);
            }
        }

        return kept;
    }
}
