/*
 * Builds the evidence for one mapping-cascade pass from the open Revit document, without changing
 * it. Read first registers the document's fabrication duct parts and finalizes their names. It
 * then scans the active view once and splits the elements into per-group lists. Each group is
 * reduced to family/type identities, and one representative per identity is classified. Placed
 * tags are then counted across the whole document, loaded tag types are read, and rendered tag
 * text is correlated in the single view that holds the most tags. A per-pass type-name cache and a
 * per-part straight/non-straight cache are passed through the helpers, and every progress step
 * begun must fit the phase total set at the start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.MappingCascade;
using Galvoto.Compute.Configuration.NameMatching;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Gathers the local evidence for one pass of the mapping cascade: the active view's
/// visible elements, each assigned to the target groups whose categories collect it,
/// plus the loaded tag type identities, the placed tag counts, and the tag content
/// correlated to each element identity.
/// </summary>
/// <remarks>
/// Read-only throughout. Local detection only. One indexed scan of the active view
/// serves every group; an element whose category belongs to more than one group
/// counts once per group it belongs to.
/// </remarks>
public sealed class CascadeEvidenceReader
{
    /// <summary>
    /// Queried once per Read for the loaded tag family/type names of each target group.
    /// </summary>
    private readonly IProjectTagTypeReader _projectTagTypeReader;
    /// <summary>
    /// The document and active view are read from this accessor at the start of each public method
    /// and are never stored.
    /// </summary>
    private readonly IRevitContextAccessor _contextAccessor;

    public CascadeEvidenceReader(
        IProjectTagTypeReader projectTagTypeReader,
        IRevitContextAccessor contextAccessor)
    {
        // Both dependencies are required; a null argument fails at construction rather than on the
        // first read.
        _projectTagTypeReader = projectTagTypeReader
            ?? throw new ArgumentNullException(nameof(projectTagTypeReader));
        _contextAccessor = contextAccessor
            ?? throw new ArgumentNullException(nameof(contextAccessor));
    }

    /// <summary>
    /// True when the active view has at least one real (non-type) visible element whose
    /// category a target group collects - the same indexed check the evidence read uses.
    /// Lets the caller skip starting the local model for a view with nothing to analyze.
    /// </summary>
    public bool HasAnyTargetElements(IReadOnlyList<ElementGroup> targetGroups)
    {
        // Uses the same active-view guard and message as Read, so a caller that checks first gets
        // the same error when no view is open.
        var context = _contextAccessor.GetRequiredContext();
        var document = context.UiApplication.ActiveUIDocument?.Document;
        var activeView = context.UiApplication.ActiveUIDocument?.ActiveView;
        if (document is null || activeView is null)
        {
            throw new InvalidOperationException(
                "ReadCascadeEvidence: no active Revit view is available. Open the target view and try again.");
        }

        // Distinct matters because both fabrication groups map to the same ductwork category; a
        // group with no mapped categories adds nothing.
        var categoryIds = targetGroups
            .SelectMany(GetElementCategories)
            .Distinct()
            .Select(category => category.CreateElementId())
            .ToArray();
        // With no categories there is nothing to find, so no ElementMulticategoryFilter is built
        // from an empty list.
        if (categoryIds.Length == 0)
        {
            return false;
        }

        // FirstElement stops at the first match. It accepts fabrication parts of either straight
        // kind, so it can return true for a fabrication group that later receives no elements.
        var any = new FilteredElementCollector(document, activeView.Id)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(categoryIds))
            .FirstElement();
        return any is not null;
    }

    /// <summary>
    /// Runs the full evidence pass on the active view and returns its name, the assembled
    /// LocalEvidence and the notes in the order they were written. Cancellation is checked before
    /// the scan, before each group, and before the tag-counting and loaded-type steps, never inside
    /// a single collector pass.
    /// </summary>
    public Result Read(
        IReadOnlyList<ElementGroup> targetGroups,
        CancellationToken cancellationToken = default)
    {
        // Resolved on every call, so the pass reads whichever view is active when Read starts.
        var context = _contextAccessor.GetRequiredContext();
        var document = context.UiApplication.ActiveUIDocument?.Document;
        var activeView = context.UiApplication.ActiveUIDocument?.ActiveView;
        if (document is null || activeView is null)
        {
            throw new InvalidOperationException(
                "ReadCascadeEvidence: no active Revit view is available. Open the target view and try again.");
        }

        // Every helper appends to this one list in step order, so the summary note added near the
        // end comes after all per-step notes.
        var notes = new List<string>();
        // One step per target group, plus one each for fabrication parts, the
        // active-view scan, placed-tag counting, loaded tag types, and the two
        // correlation steps.
        StartupBoosterLiveProgress.OnPhaseBegin(
            StartupBoosterStage.ClassifyingElements,
            stepsTotal: targetGroups.Count + 6);
        // Advanced with each step begun, so indexes run from 0 to N+5 for N groups. With three
        // groups, for example, fabrication is step 0, the scan is step 1, the groups are steps 2
        // to 4, counting is step 5, loaded types is step 6, and the two correlation steps are 7
        // and 8.
        var progressStep = 0;
        // Must be filled and finalized before ReadGroup resolves fabrication type names, which is
        // why registration is the first step.
        var fabricationIdentityContext = new FabricationIdentityNameContext();
        StartupBoosterLiveProgress.BeginPhaseStep(
            progressStep++,
            unitsTotal: 1,
            stepName: "Reading fabrication parts");
        // Registers fabrication ductwork parts from the whole document, not only the active view,
        // and finalizes names before any group is read.
        RegisterFabricationIdentities(
            document, targetGroups, fabricationIdentityContext);
        StartupBoosterLiveProgress.ReportUnitDone();

        var identities = new List<ElementIdentity>();
        var deterministicFacts = new List<DeterministicElementFact>();
        cancellationToken.ThrowIfCancellationRequested();
        StartupBoosterLiveProgress.BeginPhaseStep(
            progressStep++,
            unitsTotal: 1,
            stepName: "Collecting active-view elements");
        // A single collector pass for all groups; its per-group lists, scan counts and
        // straight/non-straight flags feed each ReadGroup call below.
        var activeViewResult = ReadActiveViewElements(
            document, activeView, targetGroups);
        StartupBoosterLiveProgress.ReportUnitDone();
        // Standard identity is type-level; per-element parameter reads repeat
        // the same values, so cache resolved identities for the whole pass.
        var standardTypeCache = new Dictionary<long, (string FamilyName, string TypeName)>();
        // Groups are read in the caller's order, and progressStep advances once per group even
        // when the group has no elements or no categories.
        foreach (var group in targetGroups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!activeViewResult.ElementsByGroup.TryGetValue(
                    group, out var elements))
            {
                elements = Array.Empty<Element>();
            }

            // Appends to identities, deterministicFacts and notes in place. The progress total
            // passed in is the scan count for the group's categories, which for a fabrication
            // group also includes parts routed to the other straight/non-straight side.
            ReadGroup(
                document,
                activeView,
                group,
                elements,
                activeViewResult.ProgressElementCounts.GetValueOrDefault(group),
                activeViewResult.FabricationStraightByElementId,
                standardTypeCache,
                fabricationIdentityContext,
                progressStep++,
                identities,
                deterministicFacts,
                notes);
        }

        // Tag categories of every target group; each loaded tag identity is later
        // matched against its own group's categories only.
        var tagCategories = targetGroups
            .SelectMany(RevitProjectTagTypeReader.GetTagCategories)
            .Distinct()
            .ToArray();

        cancellationToken.ThrowIfCancellationRequested();
        // The index is reserved here because ReadPlacedTagCounts begins this same step again once
        // it knows how many tags it will report.
        var countingStep = progressStep++;
        StartupBoosterLiveProgress.BeginPhaseStep(
            countingStep, unitsTotal: 0, stepName: "Counting placed tags");
        // The counts cover every view in the document. The per-view totals decide which view is
        // used for correlation, and the per-category totals feed the tag identities below.
        var (placedTagCounts, placedTagCountsByView, orphanedTagCount) = ReadPlacedTagCounts(
            document, tagCategories, countingStep);
        // The orphaned count covers detached tags and also tags whose category, type, names or
        // owner view could not be read.
        if (orphanedTagCount > 0)
        {
            notes.Add(
                $"Placed-tag popularity skipped {orphanedTagCount} orphaned or unreadable tag(s); " +
                $"only usable placements influence binding preference.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var loadedTypesStep = progressStep++;
        StartupBoosterLiveProgress.BeginPhaseStep(
            loadedTypesStep, unitsTotal: 1, stepName: "Reading loaded tag types");
        // Keyed by group; a group absent from the result gets no tag identities.
        var tagTypesByGroup = _projectTagTypeReader.Read(targetGroups);
        StartupBoosterLiveProgress.ReportUnitDone();
        // One TagIdentity per group and loaded tag family/type, carrying its placed count summed
        // over that group's tag categories. A tag type loaded for two groups appears once for each
        // group.
        var tagIdentities = targetGroups
            .SelectMany(group => tagTypesByGroup.TryGetValue(group, out var tagTypes)
                ? tagTypes.Select(entry =>
                    new TagIdentity(
                        group,
                        entry.FamilyName,
                        entry.TypeName,
                        CountPlacedTags(
                            group,
                            entry.FamilyName,
                            entry.TypeName,
                            placedTagCounts)))
                : Enumerable.Empty<TagIdentity>())
            .ToList();

        // Two consecutive indexes go to ReadCorrelations. progressStep is not advanced past the
        // second, which is the last step counted in the phase total.
        var correlationStep = progressStep++;
        var surfaceStep = progressStep;
        StartupBoosterLiveProgress.BeginPhaseStep(
            correlationStep,
            unitsTotal: 1,
            stepName: "Reading rendered tag text");
        // Runs after the element identities are complete, because host usages are joined back to
        // them by family/type and category.
        var (tagCorrelations, tagHostUsages) = ReadCorrelations(
            document,
            fabricationIdentityContext,
            tagCategories,
            placedTagCountsByView,
            identities,
            tagIdentities,
            notes,
            correlationStep,
            surfaceStep);

        notes.Add(
            $"Local evidence: {identities.Count} element identities, " +
            $"{deterministicFacts.Count} decided by a Revit property, " +
            $"{tagIdentities.Count} loaded tag types, " +
            $"{tagCorrelations.Count} correlated and {tagHostUsages.Count} exact host/tag usage pair(s).");

        // A null view name becomes empty and surrounding whitespace is trimmed; the name
        // vocabulary is the shared default instance.
        return new Result(
            ActiveViewName: activeView.Name?.Trim() ?? string.Empty,
            Evidence: new LocalEvidence(
                identities,
                tagIdentities,
                deterministicFacts,
                tagCorrelations,
                DefaultNameVocabulary.Instance)
            {
                TagHostUsages = tagHostUsages
            },
            Notes: notes
        );
    }

    /// <summary>
    /// One visible-element scan for the whole preset, split into per-group element
    /// lists. Fabrication parts go to the straight or the non-straight fabrication
    /// group according to <c>IsAStraight</c>.
    /// </summary>
    private static ActiveViewReadResult ReadActiveViewElements(
        Document document,
        View activeView,
        IReadOnlyList<ElementGroup> targetGroups)
    {
        // Seeded with every target group so each one appears in the result even without elements;
        // a group listed twice shares one list.
        var elementsByGroup = new Dictionary<ElementGroup, List<Element>>();
        // Maps each category id to every group that collects it. The ductwork category maps to
        // both fabrication groups, so each element in it is visited once per group.
        var groupsByCategoryId = new Dictionary<long, List<ElementGroup>>();
        foreach (var group in targetGroups)
        {
            if (!elementsByGroup.ContainsKey(group))
            {
                elementsByGroup[group] = new List<Element>();
            }

            foreach (var category in GetElementCategories(group))
            {
                var categoryId = category.CreateElementId().GetIdValue();
                if (!groupsByCategoryId.TryGetValue(categoryId, out var groups))
                {
                    groupsByCategoryId[categoryId] = groups = new List<ElementGroup>();
                }

                // Keeps a group listed twice in the targets from being added twice under the same
                // category.
                if (!groups.Contains(group))
                {
                    groups.Add(group);
                }
            }
        }

        // No group maps to any category: returns an empty list for each group without querying the
        // document.
        if (groupsByCategoryId.Count == 0)
        {
            return new ActiveViewReadResult(
                elementsByGroup.ToDictionary(
                    entry => entry.Key,
                    entry => (IReadOnlyList<Element>)entry.Value),
                new Dictionary<ElementGroup, int>(),
                new Dictionary<long, bool>());
        }

        var categoryIds = groupsByCategoryId.Keys
            .Select(id => id.CreateElementId())
            .ToArray();
        // Non-type elements only.
        var readTimer = Stopwatch.StartNew();
        var viewElements = new FilteredElementCollector(document, activeView.Id)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(categoryIds))
            .ToElements();
        readTimer.Stop();
        // Counts every scanned element per group before the fabrication split; ReadGroup uses this
        // as its progress total.
        var progressElementCounts = elementsByGroup.Keys.ToDictionary(
            group => group,
            _ => 0);
        // Shared with ReadGroup and ResolveIdentity, so IsAStraight is asked at most once per part
        // from this scan onward.
        var fabricationStraightByElementId =
            new Dictionary<long, bool>();
        var classifyTimer = Stopwatch.StartNew();
        foreach (var element in viewElements)
        {
            // Elements with no category, or with a category that maps to no group, are skipped.
            var categoryId = element.Category?.Id;
            if (categoryId is null ||
                !groupsByCategoryId.TryGetValue(categoryId.GetIdValue(), out var groups))
            {
                continue;
            }

            // Resolved on the first fabrication group visited for this element and reused for the
            // second.
            bool? isStraight = null;
            foreach (var group in groups)
            {
                // Counted for every mapped group before the straight check, so fabrication counts
                // include parts that end up in the other group.
                progressElementCounts[group]++;
                if (group is ElementGroup.FabricationDuct
                    or ElementGroup.FabricationDuctFitting)
                {
                    // An element in the ductwork category that is not a FabricationPart goes into
                    // each fabrication group it maps to, without a straight check. ResolveIdentity
                    // later gives it a standard type identity.
                    var part = element as FabricationPart;
                    if (part is null)
                    {
                        elementsByGroup[group].Add(element);
                        continue;
                    }

                    if (isStraight is null)
                    {
                        var partId = part.Id.GetIdValue();
                        if (!fabricationStraightByElementId.TryGetValue(partId, out var straight))
                        {
                            straight = part.IsAStraight();
                            fabricationStraightByElementId[partId] = straight;
                        }

                        isStraight = straight;
                    }

                    // Example: a straight part visited for both fabrication groups lands only in
                    // FabricationDuct, and a non-straight part lands only in
                    // FabricationDuctFitting.
                    if ((group == ElementGroup.FabricationDuct && isStraight.Value) ||
                        (group == ElementGroup.FabricationDuctFitting && !isStraight.Value))
                    {
                        elementsByGroup[group].Add(element);
                    }
                }
                else
                {
                    elementsByGroup[group].Add(element);
                }
            }
        }

        classifyTimer.Stop();
        return new ActiveViewReadResult(
            elementsByGroup.ToDictionary(
                entry => entry.Key,
                entry => (IReadOnlyList<Element>)entry.Value),
            progressElementCounts,
            fabricationStraightByElementId);
    }

    /// <summary>
    /// Reduces one group's elements to distinct family/type identities. It appends one
    /// ElementIdentity per identity and, where the structural classifier decides, one
    /// DeterministicElementFact, then writes a per-group summary note.
    /// </summary>
    private static void ReadGroup(
        Document document,
        View activeView,
        ElementGroup group,
        IReadOnlyList<Element> viewElements,
        int progressElementCount,
        IReadOnlyDictionary<long, bool> fabricationStraightByElementId,
        IDictionary<long, (string FamilyName, string TypeName)> standardTypeCache,
        FabricationIdentityNameContext fabricationIdentityContext,
        int groupStep,
        List<ElementIdentity> identities,
        List<DeterministicElementFact> facts,
        List<string> notes)
    {
        var categories = GetElementCategories(group);
        // A group with no categories begins no progress step and adds no identities, facts or
        // notes, although the caller still uses up its step index.
        if (categories.Count == 0)
        {
            return;
        }

        StartupBoosterLiveProgress.BeginPhaseStep(
            groupStep,
            progressElementCount,
            $"Reading {group} elements");
        // The element count is an upper bound for the capacity, since elements with an empty
        // family or type name are dropped.
        var resolved = new List<(
            long ElementId,
            string FamilyName,
            string TypeName,
            Element Element)>(viewElements.Count);
        foreach (var element in viewElements)
        {
            // Reported before resolution, so elements that are later skipped still advance
            // progress.
            StartupBoosterLiveProgress.ReportUnitDone();
            var identity = ResolveIdentity(
                document,
                group,
                element,
                standardTypeCache,
                fabricationStraightByElementId,
                fabricationIdentityContext);
            var familyName = identity.FamilyName;
            var typeName = identity.TypeName;
            // Elements that cannot be named, including fabrication parts on the other straight
            // side, are left out of the buckets and the visible counts.
            if (familyName.Length == 0 || typeName.Length == 0)
            {
                continue;
            }

            resolved.Add((element.Id.GetIdValue(), familyName, typeName, element));
        }

        // Pads progress up to the scan count. Example: 10 ductwork parts are scanned and 6
        // straight ones reach FabricationDuct, so 4 extra units complete the step.
        for (var index = viewElements.Count; index < progressElementCount; index++)
        {
            StartupBoosterLiveProgress.ReportUnitDone();
        }

        // Groups the resolved rows by family/type, giving each identity a representative element,
        // its element id and a visible count.
        var buckets = IdentityBucketing.Build(resolved);
        // Each identity yields at most one real fact: the classifier rules run on
        // one representative per family/type, never once per placed copy.
        var classifiedIdentities = 0;
        var undecidedIdentities = 0;
        var multiElementIdentities = 0;
        foreach (var (familyName, typeName, bucket) in buckets)
        {
            var elementIdentity = new ElementIdentity(
                group,
                familyName,
                typeName,
                bucket.VisibleCount);
            // Every bucket becomes an identity, classified or not, carrying its visible count.
            identities.Add(elementIdentity);
            if (bucket.VisibleCount > 1)
            {
                multiElementIdentities++;
            }

            // Only FabricationDuct passes the cached straight flag to the classifier; every other
            // group, FabricationDuctFitting included, passes null.
            bool? fabricationIsStraight = null;
            if (group == ElementGroup.FabricationDuct &&
                bucket.Representative is FabricationPart &&
                fabricationStraightByElementId.TryGetValue(
                    bucket.RepresentativeElementId,
                    out var cachedIsStraight))
            {
                fabricationIsStraight = cachedIsStraight;
            }

            // A null result means the classifier declined. The identity stays recorded and only
            // counts as undecided.
            var classified = RevitDataBuilder.ElementClassifier.Classify(
                bucket.Representative, group, fabricationIsStraight);
            if (classified is null)
            {
                undecidedIdentities++;
                continue;
            }

            classifiedIdentities++;
            facts.Add(new DeterministicElementFact(
                elementIdentity,
                classified,
                $"Galvoto structural classifier over one representative of " +
                $"{bucket.VisibleCount} visible {group} element(s)"));
        }

        // Groups with no visible elements add no note.
        if (viewElements.Count > 0)
        {
            notes.Add(
                $"{group}: {buckets.Count} unique identities from {viewElements.Count} " +
                $"visible elements; " +
                $"rung 1 classified one representative per identity — " +
                $"{classifiedIdentities} fact(s) (pre-catalog-validation), " +
                $"{undecidedIdentities} declined, " +
                $"{multiElementIdentities} identity/identities with more than one visible element."
            );
        }
    }

    /// <summary>
    /// Registers the document's fabrication ductwork parts that match the requested straight or
    /// fitting groups. FinalizeNames is called even when neither fabrication group is requested.
    /// </summary>
    private static void RegisterFabricationIdentities(
        Document document,
        IReadOnlyList<ElementGroup> targetGroups,
        FabricationIdentityNameContext fabricationIdentityContext)
    {
        var readStraights = targetGroups.Contains(ElementGroup.FabricationDuct);
        var readFittings = targetGroups.Contains(ElementGroup.FabricationDuctFitting);
        if (readStraights || readFittings)
        {
            foreach (var part in new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_FabricationDuctwork)
                .WhereElementIsNotElementType()
                .OfType<FabricationPart>())
            {
                // Example: with only FabricationDuctFitting requested, straight parts are skipped
                // and never registered.
                var isStraight = part.IsAStraight();
                if ((isStraight && readStraights) || (!isStraight && readFittings))
                {
                    fabricationIdentityContext.Register(part);
                }
            }
        }

        fabricationIdentityContext.FinalizeNames();
    }

    /// <summary>
    /// Runs the single correlation pass and splits its combined output into the
    /// tag-content facts plus the exact host/tag usage facts. Every emitted usage
    /// fact is scoped to its own element-identity pair.
    /// </summary>
    private static (IReadOnlyList<TagCorrelationFact> Correlations, IReadOnlyList<TagHostUsageFact> HostUsages) ReadCorrelations(
        Document document,
        FabricationIdentityNameContext fabricationIdentityContext,
        IReadOnlyList<BuiltInCategory> tagCategories,
        IReadOnlyDictionary<long, int> tagCountsByView,
        IReadOnlyList<ElementIdentity> elementIdentities,
        IReadOnlyList<TagIdentity> tagIdentities,
        List<string> notes,
        int renderedTextProgressStep,
        int correlationProgressStep)
    {
        // Picks one view; null means no counted tag sits in a readable view, and both fact lists
        // come back empty.
        var correlationViews = SelectCorrelationView(document, tagCountsByView, notes);
        if (correlationViews is null)
        {
            return (Array.Empty<TagCorrelationFact>(), Array.Empty<TagHostUsageFact>());
        }

        // The step indexes are passed through unchanged; Read has already begun the rendered-text
        // step.
        var correlationResult = TagContentCorrelationReader.Read(
            document, correlationViews, fabricationIdentityContext, tagCategories, notes,
            renderedTextProgressStep, correlationProgressStep);
        // Keyed by tag category as well as family/type, so each lookup below is exact to one
        // category.
        var correlated = correlationResult.Correlations
            .ToDictionary(
                entry => (entry.TagCategoryId, entry.FamilyName, entry.TypeName));
        // Identical family-name + type-name pairs can exist across different tag
        // categories; treat any such cross-category pairing as genuinely ambiguous
        // rather than letting whichever one happened to sort first win silently.
        var tagFacts = new List<TagCorrelationFact>();
        var ambiguousTagCount = 0;
        // Example: a loaded tag type whose names appear under two of its group's tag categories
        // gets no fact and counts as ambiguous. With zero matches it is dropped without a note.
        foreach (var identity in tagIdentities)
        {
            var matching = RevitProjectTagTypeReader.GetTagCategories(identity.Group)
                .Select(category => category.CreateElementId().GetIdValue())
                .Where(categoryId => correlated.ContainsKey(
                    (categoryId, identity.TagFamilyName, identity.TagFamilyTypeName)))
                .Select(categoryId => correlated[
                    (categoryId, identity.TagFamilyName, identity.TagFamilyTypeName)])
                .ToList();
            if (matching.Count == 1)
            {
                var entry = matching[0];
                tagFacts.Add(new TagCorrelationFact(
                    identity, entry.ObservedContentTypes, entry.CorrelatedTagCount));
            }
            else if (matching.Count > 1)
            {
                ambiguousTagCount++;
            }
        }

        if (ambiguousTagCount > 0)
        {
            notes.Add(
                $"Tag correlation discarded {ambiguousTagCount} loaded tag identity/identities whose " +
                $"family/type name matched more than one Revit tag category.");
        }

        // Hosts are joined by family/type first; each usage is then narrowed by its host category
        // to separate groups that share names.
        var elementIdentitiesByKey = elementIdentities
            .GroupBy(identity => (identity.FamilyName, identity.TypeName))
            .ToDictionary(group => group.Key, group => group.ToList());
        // The first loaded identity per group and tag family/type key.
        var tagIdentitiesByKey = tagIdentities
            .GroupBy(identity => (
                identity.Group,
                identity.TagFamilyName,
                identity.TagFamilyTypeName))
            .ToDictionary(group => group.Key, group => group.First());

        var usageFacts = new List<TagHostUsageFact>();
        var ambiguousUsageCount = 0;
        var unreliableHostCategoryCount = 0;
        foreach (var usage in correlationResult.HostUsages)
        {
            // Usages without a host category are counted and never joined, since family/type alone
            // could match several groups.
            if (usage.HostCategoryId is not { } hostCategoryId)
            {
                unreliableHostCategoryCount++;
                continue;
            }

            if (!elementIdentitiesByKey.TryGetValue(
                    (usage.HostFamilyName, usage.HostTypeName), out var candidates))
            {
                continue;
            }

            // Keeps only identities whose group collects the host's category. Both fabrication
            // groups collect ductwork, so a family/type present in both leaves the usage
            // ambiguous.
            var matching = candidates.Where(identity =>
                GetElementCategories(identity.Group)
                    .Select(category => category.CreateElementId().GetIdValue())
                    .Contains(hostCategoryId))
                .ToList();
            if (matching.Count > 1)
            {
                ambiguousUsageCount++;
                continue;
            }

            if (matching.Count == 0)
            {
                continue;
            }

            var host = matching[0];
            // The tag must be a loaded identity of the host's own group; a usage whose tag type is
            // not loaded for that group produces no fact and no note.
            if (tagIdentitiesByKey.TryGetValue(
                    (host.Group, usage.TagFamilyName, usage.TagFamilyTypeName),
                    out var tag))
            {
                usageFacts.Add(new TagHostUsageFact(
                    host, tag, usage.ObservedContentTypes, usage.PlacedCount));
            }
        }

        if (ambiguousUsageCount > 0)
        {
            notes.Add(
                $"Tag host usage skipped {ambiguousUsageCount} placement(s) whose host family/type and " +
                $"category still identify more than one collected element group.");
        }

        if (unreliableHostCategoryCount > 0)
        {
            notes.Add(
                $"Tag host usage skipped {unreliableHostCategoryCount} placement(s) without a readable host " +
                $"category; category-free joins are not trusted.");
        }

        return (tagFacts, usageFacts);
    }

    /// <summary>
    /// The view holding the most placed, usable tags among the target groups' tag
    /// categories; ties go to the lower view id, and a view that cannot be read is
    /// skipped. Null when the document has no usable tags at all for these groups.
    /// </summary>
    private static View? SelectCorrelationView(
        Document document,
        IReadOnlyDictionary<long, int> tagCountsByView,
        List<string> notes)
    {
        // Example: counts {view 12: 5, view 7: 5, view 30: 3} are tried in the order 7, 12, 30.
        foreach (var (viewId, count) in tagCountsByView
                     .OrderByDescending(entry => entry.Value)
                     .ThenBy(entry => entry.Key))
        {
            View? view;
            try
            {
                view = document.GetElement(viewId.CreateElementId()) as View;
            }
            catch (Exception)
            {
                // Unreadable view; try the next-most-frequent one.
                continue;
            }

            // A missing id or a non-view element falls through to the next candidate without a
            // note.
            if (view is not null)
            {
                notes.Add(
                    $"Correlated '{view.Name}', the view with the most placed tags for this preset's " +
                    $"element groups ({count} tags).");
                return view;
            }
        }

        // Also reached when tagCountsByView is empty, for instance when every counted tag had no
        // owner view.
        notes.Add(
            "No readable, non-orphaned tags for this preset's element groups exist in the document, " +
            "so no tag content can be correlated.");
        return null;
    }

    /// <summary>
    /// Placed tags per tag category and family/type, and placed tags per owner view,
    /// over every <see cref="IndependentTag"/> of the given tag categories. The third
    /// value counts orphaned or unreadable tags, which add to neither total.
    /// </summary>
    private static (
        Dictionary<(long TagCategoryId, string FamilyName, string TypeName), int> TotalCounts,
        Dictionary<long, int> CountsByView,
        int OrphanedCount) ReadPlacedTagCounts(
        Document document,
        IReadOnlyList<BuiltInCategory> tagCategories,
        int progressStep)
    {
        // Totals are keyed by tag category plus family/type; countsByView is keyed by the owner
        // view id.
        var totalCounts = new Dictionary<(long, string, string), int>();
        var countsByView = new Dictionary<long, int>();
        // Placements repeat the same few tag types; cache them by type id.
        var typeCache = new Dictionary<long, ElementType>();
        var orphanedCount = 0;
        var categoryIds = tagCategories.Select(category => category.CreateElementId()).ToArray();
        // With no tag categories the method returns empty counts and never begins its step again,
        // so the step Read began keeps zero units.
        if (categoryIds.Length == 0)
        {
            return (totalCounts, countsByView, orphanedCount);
        }

        // Collects from the whole document, not only the active view.
        var tags = new FilteredElementCollector(document)
            .OfClass(typeof(IndependentTag))
            .WherePasses(new ElementMulticategoryFilter(categoryIds))
            .ToElements();
        // Begins the reserved step again now that the unit total is known.
        StartupBoosterLiveProgress.BeginPhaseStep(
            progressStep,
            unitsTotal: tags.Count,
            stepName: "Counting placed tags");
        foreach (var element in tags)
        {
            StartupBoosterLiveProgress.ReportUnitDone();
            // Any element from the collector that is not an IndependentTag is counted as orphaned.
            if (element is not IndependentTag tag)
            {
                orphanedCount++;
                continue;
            }

            bool isOrphaned;
            // Each group of Revit reads has its own try, so an exception marks only this tag as
            // orphaned instead of stopping the count.
            try
            {
                isOrphaned = tag.IsOrphaned;
            }
            catch (Exception)
            {
                orphanedCount++;
                continue;
            }

            ElementId? tagCategoryId;
            ElementType? tagType;
            try
            {
                if (isOrphaned || tag.Category?.Id is not { } reportedTagCategoryId)
                {
                    orphanedCount++;
                    continue;
                }

                tagCategoryId = reportedTagCategoryId;
                var typeId = tag.GetTypeId();
                // Only resolved types are cached; a type id that resolves to nothing is looked up
                // again for each placement.
                if (!typeCache.TryGetValue(typeId.GetIdValue(), out tagType))
                {
                    tagType = document.GetElement(typeId) as ElementType;
                    if (tagType is not null)
                    {
                        typeCache[typeId.GetIdValue()] = tagType;
                    }
                }
            }
            catch (Exception)
            {
                orphanedCount++;
                continue;
            }

            if (tagType is null)
            {
                orphanedCount++;
                continue;
            }

            (string FamilyName, string TypeName) identity;
            long tagCategoryIdValue;
            long? viewId;
            try
            {
                identity = RevitTypeNames.Identity(tagType);
                tagCategoryIdValue = tagCategoryId.GetIdValue();
                var ownerViewId = tag.OwnerViewId;
                // A tag without an owner view still counts toward the totals but toward no view,
                // so it cannot select the correlation view.
                viewId = ownerViewId == ElementId.InvalidElementId
                    ? null
                    : ownerViewId.GetIdValue();
            }
            catch (Exception)
            {
                orphanedCount++;
                continue;
            }

            // Tag types with an empty family or type name are treated like orphans and added to
            // neither total.
            if (identity.FamilyName.Length == 0 ||
                identity.TypeName.Length == 0)
            {
                orphanedCount++;
                continue;
            }

            // Keyed by category as well as family/type name, so the same
            // family/type pair on two tag categories never pools into one
            // placed count.
            var key = (tagCategoryIdValue, identity.FamilyName, identity.TypeName);
            totalCounts.TryGetValue(key, out var total);
            totalCounts[key] = total + 1;

            if (viewId is { } viewIdValue)
            {
                countsByView.TryGetValue(viewIdValue, out var viewCount);
                countsByView[viewIdValue] = viewCount + 1;
            }
        }

        return (totalCounts, countsByView, orphanedCount);
    }

    /// <summary>
    /// Placed-tag count for one tag family/type, summed across the group's tag
    /// categories.
    /// </summary>
    private static int CountPlacedTags(
        ElementGroup group,
        string familyName,
        string typeName,
        IReadOnlyDictionary<(long TagCategoryId, string FamilyName, string TypeName), int> placedTagCounts) =>
        RevitProjectTagTypeReader.GetTagCategories(group)
            .Select(category => category.CreateElementId().GetIdValue())
            .Sum(categoryId => placedTagCounts.GetValueOrDefault(
                (categoryId, familyName, typeName)));

    /// <summary>
    /// Fabrication parts are named through the registered context, and other elements through their
    /// type element with a type-id cache. An empty pair means no identity, and ReadGroup drops it.
    /// </summary>
    private static (string FamilyName, string TypeName) ResolveIdentity(
        Document document,
        ElementGroup group,
        Element element,
        IDictionary<long, (string FamilyName, string TypeName)>? standardTypeCache = null,
        IReadOnlyDictionary<long, bool>? fabricationStraightByElementId = null,
        FabricationIdentityNameContext? fabricationIdentityContext = null)
    {
        // Fabrication parts take their identity from the service name and the
        // resolved type name; a part on the other straight/non-straight side of
        // the group has no identity here.
        if (group is ElementGroup.FabricationDuct or ElementGroup.FabricationDuctFitting &&
            element is FabricationPart part)
        {
            // Uses the scan's cached flag when present and otherwise asks the part, so callers
            // without the cache get the same split.
            var isStraight = fabricationStraightByElementId is not null &&
                                 fabricationStraightByElementId.TryGetValue(
                                     part.Id.GetIdValue(), out var cachedIsStraight)
                ? cachedIsStraight
                : part.IsAStraight();
            if (group == ElementGroup.FabricationDuct && !isStraight)
            {
                return (string.Empty, string.Empty);
            }

            if (group == ElementGroup.FabricationDuctFitting && isStraight)
            {
                return (string.Empty, string.Empty);
            }

            // A null resolved type name becomes empty, which makes ReadGroup drop the part.
            return (
                FabricationIdentityNameContext.ReadServiceName(part),
                FabricationIdentityNameContext.ResolveIdentityTypeName(
                    fabricationIdentityContext, part)
                    ?? string.Empty);
        }

        // Identical per-type parameter work repeats for thousands of placements;
        // cache resolved identities by type id for the whole pass.
        var typeId = element.GetTypeId();
        var typeKey = typeId.GetIdValue();
        if (standardTypeCache?.TryGetValue(typeKey, out var cached) == true)
        {
            return cached;
        }

        var identity = RevitTypeNames.Identity(document.GetElement(typeId) as ElementType);
        // Only fully named identities are cached, so a type that yields an empty name is resolved
        // again for each element.
        if (standardTypeCache is not null && identity.FamilyName.Length > 0 &&
            identity.TypeName.Length > 0)
        {
            standardTypeCache[typeKey] = identity;
        }

        return identity;
    }

    /// <summary>
    /// Both fabrication groups share the ductwork category and are separated later by IsAStraight.
    /// Any group not listed here yields no categories, so the scan, the probe and ReadGroup all
    /// ignore it.
    /// </summary>
    private static IReadOnlyList<BuiltInCategory> GetElementCategories(ElementGroup group) => group switch
    {
        ElementGroup.Duct => new[] { BuiltInCategory.OST_DuctCurves },
        ElementGroup.FabricationDuct => new[] { BuiltInCategory.OST_FabricationDuctwork },
        ElementGroup.FabricationDuctFitting => new[] { BuiltInCategory.OST_FabricationDuctwork },
        ElementGroup.FlexDuct => new[] { BuiltInCategory.OST_FlexDuctCurves },
        ElementGroup.DuctFitting => new[] { BuiltInCategory.OST_DuctFitting },
        ElementGroup.DuctAccessory => new[] { BuiltInCategory.OST_DuctAccessory },
        ElementGroup.AirTerminal => new[] { BuiltInCategory.OST_DuctTerminal },
        ElementGroup.MechanicalEquipment => new[] { BuiltInCategory.OST_MechanicalEquipment },
        ElementGroup.GenericModel => new[] { BuiltInCategory.OST_GenericModel },
        ElementGroup.Pipe => new[] { BuiltInCategory.OST_PipeCurves },
        ElementGroup.PipeFitting => new[] { BuiltInCategory.OST_PipeFitting },
        ElementGroup.PipeAccessory => new[] { BuiltInCategory.OST_PipeAccessory },
        ElementGroup.PipeInsulation => new[] { BuiltInCategory.OST_PipeInsulations },
        _ => Array.Empty<BuiltInCategory>()
    };

    /// <summary>
    /// Public result of Read: the trimmed active view name, the assembled evidence and the ordered
    /// notes.
    /// </summary>
    public sealed record Result(
        string ActiveViewName,
        LocalEvidence Evidence,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// Hands the scan's output to the per-group reads: element lists after the fabrication split,
    /// scan counts before the split for progress, and straight flags cached by part id.
    /// </summary>
    private sealed record ActiveViewReadResult(
        IReadOnlyDictionary<ElementGroup, IReadOnlyList<Element>> ElementsByGroup,
        IReadOnlyDictionary<ElementGroup, int> ProgressElementCounts,
        IReadOnlyDictionary<long, bool> FabricationStraightByElementId);
}
