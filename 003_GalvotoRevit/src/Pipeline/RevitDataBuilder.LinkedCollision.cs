/*
 * Produces collision obstacles from Revit link instances shown in a host view, so that placement
 * can avoid elements that live in linked models. Each link is handled in id order. Its MEP
 * elements in the linked plan are collected, excluded and hidden ones are dropped, and the rest
 * are kept if their world-space bounds meet the scope's annotation box. Elements found to be
 * non-blocking are then removed. The remaining elements are extracted, either as grouped elements
 * with resolved names or as other-trade elements, and are placed in host coordinates under a
 * linked key. As an iterator, none of this runs until the result is enumerated.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Progress;
using Galvoto.Compute.Elements;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Galvoto.Revit.Pipeline;

public sealed partial class RevitDataBuilder : IRevitDataBuilder
{
    private IEnumerable<RawCollisionElement> ReadLinkedCollisionElements(
        Document host,
        View hostView,
        ViewLocalCollisionScope? scope,
        ElementSelection? selected,
        RuntimeGalvotoSettings config)
    {
        // If the host view is unsupported, or the Revit links category is hidden or halftoned in
        // it, no link yields anything.
        if (!LinkedDuctPlan.SupportsHost(hostView)
            || HalftoneOverrideReader.IsRevitLinksCategoryHiddenOrHalftone(host, hostView))
        {
            yield break;
        }

        var ignored = IgnoredFamilyIndex.Build(config.AutoTagMapping);
        using var linkCollector = new FilteredElementCollector(host, hostView.Id)
            .OfClass(typeof(RevitLinkInstance));
        // Ordering by id keeps link processing, and therefore the output order, the same from run
        // to run.
        var links = linkCollector
            .Cast<RevitLinkInstance>()
            .OrderBy(static item => item.Id.GetIdValue());
        foreach (var link in links)
        {
            // A link with no readable plan, or one that is halftoned on its own, contributes
            // nothing and writes no timing log.
            if (!LinkedDuctPlan.TryRead(link, hostView, out var linkedPlan)
                || HalftoneOverrideReader.IsLinkHalftone(host, hostView, link))
            {
                continue;
            }

            var timing = Stopwatch.StartNew();
            var linkedInstanceId = link.Id.GetIdValue();
            var linkedView = linkedPlan.OverrideView;
            var linkedDoc = linkedPlan.Source;
            var linkedTransform = link.GetTotalTransform();
            // Ids listed for this link instance in the selection are skipped. When there is no
            // selection, or no entry for this link, the set is empty and nothing is excluded.
            var excludedLinkedIds = selected?.LinkedByInstance.TryGetValue(linkedInstanceId, out var instanceIds) == true
                ? instanceIds.Select(static elementKey => elementKey.ElementId).ToHashSet()
                : new HashSet<long>();
            // The inverse link transform expresses the scope in linked-model coordinates. With no
            // scope this stays null and the collector is not narrowed.
            var boxFilter = scope?.InLinkedPlan(linkedTransform.Inverse);
            using var collector = linkedPlan.Collect()
                .WherePasses(new ElementMulticategoryFilter(AllCollisionMEPCategories.ToList()))
                .WhereElementIsNotElementType();
            if (boxFilter is not null) collector.WherePasses(boxFilter);
            var blockers = new List<Element>();
            using (var iterator = collector.GetEnumerator())
            {
                while (iterator.MoveNext())
                {
                    var element = iterator.Current;
                    AutoTagLiveProgress.ThrowIfCancelRequested();
                    if (excludedLinkedIds.Contains(element.Id.GetIdValue())
                        || linkedPlan.IsElementHiddenInSource(element))
                    {
                        continue;
                    }
                    var bounds = linkedPlan.GetElementBounds(element);
                    if (bounds is null) continue;
                    // The element's own bounds transform is combined with the link transform, so
                    // the scope test runs in host coordinates.
                    var worldBounds = TransformBounds(
                        bounds.Min,
                        bounds.Max,
                        linkedTransform.Multiply(bounds.Transform));
                    // With no scope, every visible element that has bounds counts as a blocker.
                    if (scope is null)
                    {
                        blockers.Add(element);
                        continue;
                    }
                    if (scope.IntersectsAnnotationBox(worldBounds, out _)) blockers.Add(element);
                }
            }

            // A link with no blockers is skipped before name resolution, and no timing log is
            // written for it.
            if (blockers.Count == 0)
            {
                continue;
            }

            // Sorting by id makes resolution and yield order deterministic within a link.
            blockers.Sort(static (left, right) => left.Id.GetIdValue().CompareTo(right.Id.GetIdValue()));
            var resolutionContext = FabricationIdentityNameContext.ForScope(linkedDoc, blockers);
            var typeIdentityCache = new SuccessfulReadCache<long, (string FamilyName, string TypeName)>();
            // Elements are read as solid unless the link's visibility is Custom. Ids returned here
            // are removed from the work list.
            var nonBlockingTraversalTargets = NonBlockingElementReader.Resolve(
                    linkedDoc,
                    linkedView,
                    blockers,
                    ignored,
                    resolutionContext,
                    typeIdentityCache,
                    solidState: linkedPlan.VisibilityType != LinkVisibility.Custom)
                .ToHashSet();
            var todo = blockers
                .Where(e => !nonBlockingTraversalTargets.Contains(e.Id.GetIdValue()))
                .ToList();
            if (todo.Count == 0)
            {
                continue;
            }

            // Insulation is gathered only for the remaining elements, with lining off. The same
            // box filter keeps this collection inside the scope.
            var (insBy, linBy) = CollectLinkedInsulationAndLiningIfNeeded(
                linkedDoc,
                linkedView,
                todo,
                linkedPlan.Collect,
                boxFilter,
                includeLining: false);
            // The read caches are created anew for each link, so cached values never carry over
            // between linked documents.
            var readCaches = new RevitExtractionReadCaches();
            var emitted = 0;

            foreach (var element in todo)
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                var key = ElementKey.Linked(linkedInstanceId, element.Id.GetIdValue());
                var group = ElementGroupResolver.GetGroup(element);
                // Grouped elements go through name resolution and full extraction. Ungrouped ones
                // are kept only if they are collision-only trade elements.
                if (group.HasValue)
                {
                    var names = NameResolver.GetFamilyAndTypeName(
                        element,
                        linkedDoc,
                        resolutionContext,
                        typeIdentityCache);
                    var resolvedInstanceName = NameResolver.ResolveResolvedInstanceName(
                        ResolveSelectedTaggingGroup(group.Value, element, names.familyName, names.typeName, config.MappingIndex),
                        names.familyName,
                        names.typeName,
                        element,
                        config.MappingIndex);
                    var raw = ExtractForCollision(
                        element,
                        group.Value,
                        resolvedInstanceName,
                        linkedView,
                        insBy,
                        readCaches,
                        hostView.Scale);
                    // Extraction may decline an element, which is then skipped without counting
                    // toward emitted.
                    if (raw is null) continue;
                    emitted++;
                    yield return ToLinkedCollisionElement(raw, key, linkedTransform);
                    continue;
                }

                if (!IsCollisionOnlyTradeElement(element)) continue;
                var otherTrade = ExtractOtherTradeForCollision(
                    element,
                    linkedView,
                    readCaches,
                    hostView.Scale);
                if (otherTrade is null) continue;
                emitted++;
                yield return ToLinkedCollisionElement(otherTrade, key, linkedTransform);
            }

            // This line runs only if the consumer enumerates past this link's last element. Here,
            // blockers reports the count left after non-blocking removal.
            timing.Stop();
            AutoTagPerformanceDiagnosticsLogger.Write(
                $"LINKED_COLLISION link=\"{linkedDoc.Title}\" byHost={linkedPlan.ByHostView} blockers={todo.Count} emitted={emitted} ms={timing.Elapsed.TotalMilliseconds:F1}");
        }
    }
}
