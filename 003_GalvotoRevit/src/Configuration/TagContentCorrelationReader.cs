/*
 * Reads the placed tags of the given categories in one view through PlacedTagCorrelationReader,
 * and works out which content types each tag family/type displays by keeping only built-in
 * parameters whose rendered values match the label unambiguously. Read skips orphaned, erroring
 * and capped tags. It resolves the remaining tags through ResolveUnambiguousContent once for the
 * whole tag and once per tagged host, and tallies the results in dictionaries keyed by tag
 * family/type and by host/tag pair. It appends summary lines to the caller's notes list and
 * returns both tallies as sorted records, so output order does not depend on dictionary order.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Fabrication;

namespace Galvoto.Revit.Configuration;

public static class TagContentCorrelationReader
{
    /// <summary>
    /// Both lists arrive sorted by their key fields, whatever order the tags were read in.
    /// </summary>
    public sealed record ReadResult(
        IReadOnlyList<TagContentCorrelation> Correlations,
        IReadOnlyList<TagHostUsage> HostUsages);

    /// <summary>
    /// One row per tag category, family and type that resolved at least one content type.
    /// CorrelatedTagCount is the number of such tags, and ObservedContentTypes is the union across
    /// them in enum order.
    /// </summary>
    public sealed record TagContentCorrelation(
        long TagCategoryId,
        string FamilyName,
        string TypeName,
        IReadOnlyList<ContentType> ObservedContentTypes,
        int CorrelatedTagCount);

    /// <summary>
    /// Which content type each built-in parameter evidences. Only parameters that unambiguously map
    /// onto a content type are used, never a name, a value, or a family-authored parameter. A tag
    /// label usually renders more than one of these at once, and a host usually holds several, so
    /// the rendered value is matched against all of them at once and only an unambiguous reading is
    /// accepted.
    /// </summary>
    public static readonly IReadOnlyDictionary<BuiltInParameter, ContentType> ParameterContentTypes =
        new Dictionary<BuiltInParameter, ContentType>
        {
            [(BuiltInParameter)(-1114240L)] = ContentType.Identifier,
            [(BuiltInParameter)(-1114103L)] = ContentType.Identifier,
            [(BuiltInParameter)(-1114101L)] = ContentType.Identifier,
            [(BuiltInParameter)(-1114102L)] = ContentType.Identifier,
            [(BuiltInParameter)(-1150468L)] = ContentType.Size,
            [(BuiltInParameter)(-1140324L)] = ContentType.Length,
            [(BuiltInParameter)(-1013405L)] = ContentType.ModelType,
            [(BuiltInParameter)(-1001203L)] = ContentType.ModelType,
            [(BuiltInParameter)(-1001405L)] = ContentType.ModelType,
            [(BuiltInParameter)(-1004005L)] = ContentType.Angle,
            [(BuiltInParameter)(-1114358L)] = ContentType.Size,
            [(BuiltInParameter)(-1114360L)] = ContentType.Size,
            [(BuiltInParameter)(-1114132L)] = ContentType.Identifier,
        };

    /// <summary>
    /// The notes list is written to: the first and last notes are appended on every call, and the
    /// exclusion and ambiguity notes only when their counts are non-zero. The two progress-step
    /// values are only forwarded to PlacedTagCorrelationReader.
    /// </summary>
    internal static ReadResult Read(
        Document document,
        View correlatedView,
        FabricationIdentityNameContext fabricationIdentityContext,
        IReadOnlyList<BuiltInCategory> tagCategories,
        List<string> notes,
        int renderedTextProgressStep,
        int correlationProgressStep)
    {
        var placed = PlacedTagCorrelationReader.Read(
            document,
            correlatedView,
            fabricationIdentityContext,
            tagCategories,
            renderedTextProgressStep,
            correlationProgressStep);

        // Each set grows as more tags of the same type resolve, so it holds the union of
        // everything seen for that key.
        var contentTypes =
            new Dictionary<(long Category, string Family, string Type), HashSet<ContentType>>();
        // Counts tags, not matches: a tag adds one here however many content types it resolved.
        var correlatedCounts = new Dictionary<(long Category, string Family, string Type), int>();
        // The key pairs the host's group, category, family and type with the tag family and type;
        // the tag category is not part of it.
        var hostContentTypes =
            new Dictionary<
                (string Group, long? Category, string Family, string Type, string TagFamily, string TagType),
                HashSet<ContentType>>();
        var hostCounts =
            new Dictionary<
                (string Group, long? Category, string Family, string Type, string TagFamily, string TagType),
                int>();
        // Can exceed the number of distinct values, since one value can be discarded in the
        // whole-tag pass and again in a host pass.
        var ambiguousNotes = 0;
        var orphanedCount = 0;
        var readErrorCount = 0;
        var parameterMatchLimitCount = 0;

        foreach (var tag in placed)
        {
            // The branches run in precedence order, so a tag that is orphaned and also has read
            // errors counts only as orphaned. IsOrphaned is compared to true, so a null reading is
            // treated as not orphaned. Tags that fall through every branch, such as those lacking
            // a category, names or any exact match, are skipped without being counted.
            if (tag.IsOrphaned == true)
                orphanedCount++;
            else if (tag.ReadErrors.Count > 0)
                readErrorCount++;
            else if (tag.ParameterMatchLimitReached)
                parameterMatchLimitCount++;
            else if (tag.CategoryId is long tagCategoryId &&
                tag.FamilyName is not null &&
                tag.TypeName is not null &&
                tag.ExactMatchParameters.Count > 0)
            {
                // Resolves the matches from every host together, so a value that two hosts render
                // under different content types is discarded here even if each host alone is
                // clear.
                var (fromMatches, ambiguous) = ResolveUnambiguousContent(tag.ExactMatchParameters);
                ambiguousNotes += ambiguous;

                // A tag whose values were all ambiguous contributes nothing, neither to the counts
                // nor to the host usages below.
                if (fromMatches.Count > 0)
                {
                    var key = (tagCategoryId, tag.FamilyName, tag.TypeName);
                    if (!contentTypes.TryGetValue(key, out var set))
                        contentTypes[key] = set = [];
                    foreach (var contentType in fromMatches)
                        set.Add(contentType);
                    correlatedCounts.TryGetValue(key, out var associationCount);
                    correlatedCounts[key] = associationCount + 1;

                    foreach (var host in tag.TaggedHosts)
                    {
                        // Hosts with a blank group, family or type are skipped; a null host
                        // category is allowed and kept in the key.
                        if (!string.IsNullOrWhiteSpace(host.ElementGroup) &&
                            !string.IsNullOrWhiteSpace(host.FamilyName) &&
                            !string.IsNullOrWhiteSpace(host.TypeName))
                        {
                            // Only this host's matches are resolved, so a host can contribute a
                            // content type the combined pass discarded. Example: host A renders
                            // "100" from a Size parameter and host B renders "100" from a Length
                            // parameter; together the value is ambiguous, but each host alone
                            // resolves.
                            var (hostValues, hostAmbiguous) = ResolveUnambiguousContent(
                                tag.ExactMatchParameters.Where(match =>
                                    match.HostElementId == host.ElementId));
                            ambiguousNotes += hostAmbiguous;

                            if (hostValues.Count > 0)
                            {
                                var hostKey = (
                                    host.ElementGroup,
                                    host.CategoryId,
                                    host.FamilyName,
                                    host.TypeName,
                                    tag.FamilyName,
                                    tag.TypeName);
                                if (!hostContentTypes.TryGetValue(hostKey, out var hostSet))
                                    hostContentTypes[hostKey] = hostSet = [];
                                hostSet.UnionWith(hostValues);
                                // Counts tag and host pairs, so a tag that labels two hosts
                                // sharing this key adds two.
                                hostCounts.TryGetValue(hostKey, out var hostCount);
                                hostCounts[hostKey] = hostCount + 1;
                            }
                        }
                    }
                }
            }
        }

        // The sum is the number of tags that resolved at least one content type.
        notes.Add(
            $"Tag correlation: {placed.Count} placed tags read in '{correlatedView.Name}', " +
            $"{correlatedCounts.Values.Sum()} correlated to a built-in parameter with a " +
            $"content-type equivalent, covering {contentTypes.Count} tag family/type pair(s) " +
            $"and {hostContentTypes.Count} exact host/tag pair(s).");
        if (orphanedCount > 0 || readErrorCount > 0 || parameterMatchLimitCount > 0)
        {
            notes.Add(
                $"Tag correlation excluded {orphanedCount} orphaned tag(s), {readErrorCount} tag(s) " +
                $"with read errors, and {parameterMatchLimitCount} tag(s) exceeding the per-tag parameter " +
                "match evidence cap. Excluded tags remain undetermined rather than guesses.");
        }
        if (ambiguousNotes > 0)
        {
            notes.Add(
                $"Correlation discarded {ambiguousNotes} rendered value(s) that more than one parameter " +
                "explains equally well, such as an instance and type mark holding the same text. Those " +
                "tags stay undetermined rather than claiming to display both.");
        }
        // Appended on every call, even when no tags were read.
        notes.Add(
            "Correlation reads only the built-in parameters that map onto a content type. A tag whose " +
            "label renders a shared or family-authored parameter is not correlated, and is not reported " +
            "here, because that parameter is never read.");

        // Sorted by category id, then by ordinal family and type names, which gives a
        // culture-independent order. correlatedCounts is written whenever contentTypes is, so the
        // lookup always finds its key.
        var correlations = contentTypes
            .Select(entry => new TagContentCorrelation(
                entry.Key.Category,
                entry.Key.Family,
                entry.Key.Type,
                [.. entry.Value.OrderBy(contentType => contentType)],
                correlatedCounts.GetValueOrDefault(entry.Key)))
            .OrderBy(entry => entry.TagCategoryId)
            .ThenBy(entry => entry.FamilyName, StringComparer.Ordinal)
            .ThenBy(entry => entry.TypeName, StringComparer.Ordinal)
            .ToList();
        // The category is passed last to fill the record's optional trailing HostCategoryId.
        // Sorting places a null category ahead of any value within the same group.
        var hostUsages = hostContentTypes
            .Select(entry => new TagHostUsage(
                entry.Key.Group,
                entry.Key.Family,
                entry.Key.Type,
                entry.Key.TagFamily,
                entry.Key.TagType,
                [.. entry.Value.OrderBy(contentType => contentType)],
                hostCounts.GetValueOrDefault(entry.Key),
                entry.Key.Category))
            .OrderBy(entry => entry.ElementGroup, StringComparer.Ordinal)
            .ThenBy(entry => entry.HostCategoryId)
            .ThenBy(entry => entry.HostFamilyName, StringComparer.Ordinal)
            .ThenBy(entry => entry.HostTypeName, StringComparer.Ordinal)
            .ThenBy(entry => entry.TagFamilyName, StringComparer.Ordinal)
            .ThenBy(entry => entry.TagFamilyTypeName, StringComparer.Ordinal)
            .ToList();
        return new ReadResult(correlations, hostUsages);
    }

    /// <summary>
    /// Groups the given matches by display value and returns the resulting content types,
    /// discarding any rendered value that maps onto more than one content type. A value explained
    /// by two content types tells nothing about which one the label was built on, so claiming
    /// either would assert something the label does not show.
    /// </summary>
    private static (IReadOnlyList<ContentType> ContentTypes, int AmbiguousValueCount) ResolveUnambiguousContent(
        IEnumerable<HostParameterMatch> matches)
    {
        // Display values are compared ordinally, so values that differ only in case stay separate
        // entries.
        var byDisplayValue = new Dictionary<string, HashSet<ContentType>>(StringComparer.Ordinal);
        foreach (var match in matches)
        {
            // Matches on parameters outside the map are ignored outright and never count as
            // ambiguity.
            if (ParameterContentTypes.TryGetValue(match.BuiltInParameter, out var contentType))
            {
                if (!byDisplayValue.TryGetValue(match.DisplayValue, out var set))
                    byDisplayValue[match.DisplayValue] = set = [];
                // Two parameters of the same content type that render one value collapse into one
                // entry: two Identifier parameters showing "A-101" leave the set {Identifier},
                // which resolves.
                set.Add(contentType);
            }
        }
        // Distinct values that resolve to the same content type are deduplicated here.
        var resolved = new HashSet<ContentType>();
        var ambiguous = 0;
        foreach (var (_, set) in byDisplayValue)
        {
            // A set of two or more, such as Size and Length both rendering "100", adds one to the
            // ambiguous count and contributes nothing.
            if (set.Count == 1)
                resolved.Add(set.First());
            else
                ambiguous++;
        }
        // The order follows the HashSet and is unspecified; Read merges these into sets and sorts
        // them only when building its records.
        return ([.. resolved], ambiguous);
    }

    /// <summary>
    /// One row per host group, category, family and type, for one tag family and type. PlacedCount
    /// counts the tag and host pairs that resolved at least one content type for that host.
    /// </summary>
    public sealed record TagHostUsage(
        string ElementGroup,
        string HostFamilyName,
        string HostTypeName,
        string TagFamilyName,
        string TagFamilyTypeName,
        IReadOnlyList<ContentType> ObservedContentTypes,
        int PlacedCount,
        long? HostCategoryId = null);
}
