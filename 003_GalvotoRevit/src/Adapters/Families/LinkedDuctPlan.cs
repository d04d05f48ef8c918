using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>Immutable plan for reading ducts from a link visible in the active plan view.</summary>
internal sealed record LinkedDuctPlan(
    RevitLinkInstance Instance,
    Document Source,
    View HostView,
    ViewPlan? LinkedView,
    LinkVisibility VisibilityType)
{
    /// <summary>
    /// With no linked view, visibility follows the host view.
    /// </summary>
    internal bool ByHostView => LinkedView is null;
    /// <summary>
    /// Overrides come from the linked view when one is set, otherwise from the host view.
    /// </summary>
    internal View OverrideView => LinkedView ?? HostView;

    /// <summary>
    /// Links are only read from floor and ceiling plans of the host document.
    /// </summary>
    internal static bool SupportsHost(View view) =>
        view is ViewPlan && (view.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan);

    internal static bool TryRead(RevitLinkInstance link, View hostView, out LinkedDuctPlan? plan)
    {
        plan = null;
        // A hidden link or one whose document is not loaded yields no plan.
        if (link.IsHidden(hostView) || link.GetLinkDocument() is not { } source) return false;
        // The model is read without the link's 3-D transform, so only vertical
        // links are accepted: their XY footprint is congruent with model coordinates.
        const double verticalTolerance = 0.000001;
        // The tolerance of 1e-6 on the Z dot product allows a tilt of about 0.08 degrees.
        if (link.GetTotalTransform().BasisZ.DotProduct(XYZ.BasisZ) < 1.0 - verticalTolerance ||
            !SupportsHost(hostView)) return false;

        var overrideView = HalftoneOverrideReader.ResolveLinksOverrideSource(hostView.Document, hostView);
        var linkTypeId = hostView.Document.GetElement(link.GetTypeId());
        // A hidden link type also rejects the link in the override view.
        if (linkTypeId is not null && linkTypeId.IsHidden(overrideView)) return false;
        RevitLinkGraphicsSettings? settings;
        // Instance overrides take precedence; type-level overrides are the fallback.
        try { settings = overrideView.GetLinkOverrides(link.Id) ?? overrideView.GetLinkOverrides(link.GetTypeId()); }
        // A link that rejects override queries is treated as unreadable.
        catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
        using (settings)
        {
            // Without overrides the link behaves as ByHostView.
            var visibility = settings?.LinkVisibilityType ?? LinkVisibility.ByHostView;
            switch (visibility)
            {
                case LinkVisibility.ByLinkView:
                    // ByLinkView and Custom can only come from non-null settings, since missing
                    // settings fall back to ByHostView.
                    if (settings!.LinkedViewId == ElementId.InvalidElementId ||
                        source.GetElement(settings.LinkedViewId) is not ViewPlan customView) return false;
                    plan = new(link, source, hostView, customView, visibility);
                    return true;
                case LinkVisibility.ByHostView:
                    plan = new(link, source, hostView, null, visibility);
                    return true;
                case LinkVisibility.Custom:
                    var linkedView = settings!.LinkedViewId == ElementId.InvalidElementId
                        ? null : source.GetElement(settings.LinkedViewId) as ViewPlan;
                    // A missing or non-plan saved view remains null instead of failing.
                    plan = new(link, source, hostView, linkedView, visibility);
                    return true;
                // Any other visibility kind is not read.
                default: return false;
            }
        }
    }

    /// <summary>
    /// A collector for the elements of this link instance visible in the host view.
    /// </summary>
    internal FilteredElementCollector Collect() =>
        new(HostView.Document, HostView.Id, Instance.Id);

    internal FilteredElementCollector CollectDucts() =>
        Collect().OfCategory(BuiltInCategory.OST_DuctCurves).WhereElementIsNotElementType();

    /// <summary>
    /// Only ByLinkView consults the linked view; Custom never hides elements by it.
    /// </summary>
    internal bool IsElementHiddenInSource(Element element) =>
        VisibilityType == LinkVisibility.ByLinkView && LinkedView is { } view && element.IsHidden(view);

    /// <summary>
    /// View-specific bounds apply only under ByLinkView and fall back to model bounds when null.
    /// </summary>
    internal BoundingBoxXYZ? GetElementBounds(Element element) =>
        (VisibilityType == LinkVisibility.ByLinkView && LinkedView is { } view ? element.get_BoundingBox(view) : null)
        ?? element.get_BoundingBox(null);

    // Only visible ducts with a straight centerline are selectable.
    internal bool IsSelectableDuct(Duct duct) =>
        !IsElementHiddenInSource(duct) && duct.Location is LocationCurve { Curve: Line };

    /// <summary>
    /// One read-only predicate for linked-document selection: visible elements are
    /// selectable, except ducts whose centerline is not straight.
    /// </summary>
    internal bool IsSelectableElement(Element element) =>
        !IsElementHiddenInSource(element) &&
        (element is not Duct duct ||
         duct.Location is LocationCurve { Curve: Line });
}
