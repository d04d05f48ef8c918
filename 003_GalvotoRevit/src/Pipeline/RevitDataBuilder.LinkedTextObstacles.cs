/*
 * Yields annotation obstacles from linked views shown in a host view. Links are visited in
 * ascending id order. Each link displayed by its linked view contributes that view's annotations,
 * given the host crop outline, or null when the view is uncropped.
 */
namespace Galvoto.Revit.Pipeline;

using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitApiCompatibilityExtensions = global::System.RevitApiCompatibilityExtensions;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Adapters.Families;

public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    private IEnumerable<RawViewObstacle> ReadLinkedViewTextObstacles(
        Document host,
        View hostView,
        ViewLocalCollisionScope scope)
    {
        // Nothing is yielded when the host view is unsupported or the Revit Links category is
        // hidden or halftone in it.
        if (!LinkedDuctPlan.SupportsHost(hostView)
            || HalftoneOverrideReader.IsRevitLinksCategoryHiddenOrHalftone(host, hostView))
        {
            yield break;
        }

        var crop = ViewCropExtractor.GetCropBoundaryMm(hostView);
        Rect2D? visibleOutline = crop.IsUncropped ? null : crop.Bounds;

        using var collector = new FilteredElementCollector(host, hostView.Id)
            .OfClass(typeof(RevitLinkInstance));

        // Ordering by id keeps the obstacle sequence the same between runs.
        foreach (var linkInstance in collector.Cast<RevitLinkInstance>().OrderBy(link =>
                     RevitApiCompatibilityExtensions.GetIdValue(link.Id)))
        {
            if (!LinkedDuctPlan.TryRead(linkInstance, hostView, out var plan)
                || plan.VisibilityType != LinkVisibility.ByLinkView)
            {
                continue;
            }

            var linkedView = plan.LinkedView;
            // A link with no linked view, or one shown halftone, contributes nothing.
            if (linkedView == null || HalftoneOverrideReader.IsLinkHalftone(host, hostView, linkInstance))
            {
                continue;
            }

            var linkId = RevitApiCompatibilityExtensions.GetIdValue(linkInstance.Id);
            var hostToLinkXY = linkInstance.GetTotalTransform();
            // A non-positive host scale falls back to 50; for example, scale 0 gives 50.0.
            var inheritedScale = hostView.Scale > 0 ? hostView.Scale : 50.0;
            foreach (var obstacle in ViewAnnotationObstacleCollector.CollectLinkedViewAnnotations(
                         plan.Source,
                         linkedView,
                         linkId,
                         hostToLinkXY,
                         inheritedScale,
                         scope,
                         visibleOutline))
            {
                // Results are yielded lazily, so the collector stays open until enumeration ends
                // or the caller disposes the iterator.
                yield return obstacle;
            }
        }
    }
}
