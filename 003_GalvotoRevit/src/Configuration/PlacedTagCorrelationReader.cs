/*
 * Collects, for each tag placed in a view whose category is in the given list, the tag's rendered
 * text and compares it with parameter values on the elements it tags, giving one evidence record
 * per tag. Read gathers the tags, measures their rendered text in one batch, then hands each tag
 * to BuildPlacedTagEvidence. That method resolves the tag's type, its hosts and the parameter
 * matches. Each Revit read goes through a wrapper that turns an exception into an entry in that
 * tag's own error list instead of stopping the run. Progress runs as two phase steps, each with
 * one unit per tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Configuration
{
    public static class PlacedTagCorrelationReader
    {
        /// <summary>
        /// Applied separately to the exact list and the substring list of one tag; matches beyond
        /// it are dropped and the truncated flag is set.
        /// </summary>
        private const int MaxParameterMatchesPerTag = 40;

        /// <summary>
        /// Returns one evidence record per tag, in ascending tag-id order; an empty category list
        /// returns an empty result before any progress step is started.
        /// </summary>
        internal static IReadOnlyList<PlacedTagEvidence> Read(
            Document document,
            View view,
            FabricationIdentityNameContext fabricationIdentityContext,
            IReadOnlyList<BuiltInCategory> tagCategories,
            int renderedTextProgressStep,
            int correlationProgressStep)
        {
            ElementId[] tagCategoryIds = tagCategories
                .Select(RevitApiCompatibilityExtensions.CreateElementId)
                .ToArray();
            if (tagCategoryIds.Length == 0)
            {
                return Array.Empty<PlacedTagEvidence>();
            }

            // The step starts with zero units while the collector runs, and is begun again below
            // once the tag count is known.
            StartupBoosterLiveProgress.BeginPhaseStep(
                renderedTextProgressStep,
                0,
                "Reading rendered tag text");

            Stopwatch collectionStopwatch = Stopwatch.StartNew();
            // The collector is scoped to the view's id, and sorting by element id makes the output
            // order stable from run to run.
            IndependentTag[] taggedTags = new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(IndependentTag))
                .WherePasses(new ElementMulticategoryFilter(tagCategoryIds))
                .Cast<IndependentTag>()
                .OrderBy(tag => tag.Id.GetIdValue())
                .ToArray();
            collectionStopwatch.Stop();
            StartupBoosterLiveProgress.BeginPhaseStep(
                renderedTextProgressStep,
                taggedTags.Length,
                "Reading rendered tag text");

            IReadOnlyDictionary<ElementId, IReadOnlyList<string>> renderedTextByTag;
            // If measuring throws, every tag gets empty rendered text, and MatchHostParameters
            // then returns no matches for any of them.
            try
            {
                // The callback reports progress units while the exporter works through the tag
                // ids.
                renderedTextByTag = new TagFootprintMeasurementExporter().MeasureRenderedText(
                    document,
                    view,
                    taggedTags.Select(tag => tag.Id).ToArray(),
                    _ => StartupBoosterLiveProgress.ReportUnitDone());
            }
            catch (Exception)
            {
                renderedTextByTag = new Dictionary<ElementId, IReadOnlyList<string>>();
            }

            StartupBoosterLiveProgress.BeginPhaseStep(
                correlationProgressStep,
                taggedTags.Length,
                "Matching tag text to project data");

            var counters = new ProbeCounters();
            Stopwatch revitStopwatch = Stopwatch.StartNew();
            // Index-aligned with taggedTags, so evidence[i] describes taggedTags[i].
            var evidence = new PlacedTagEvidence[taggedTags.Length];
            for (int index = 0; index < taggedTags.Length; index++)
            {
                evidence[index] = BuildPlacedTagEvidence(
                    document,
                    fabricationIdentityContext,
                    taggedTags[index],
                    renderedTextByTag,
                    counters);
                StartupBoosterLiveProgress.ReportUnitDone();
            }
            revitStopwatch.Stop();

            return evidence;
        }

        /// <summary>
        /// Every read for this tag shares one errors list; a failed read adds "Field: message" and
        /// yields null. The remaining fields are still filled in, so a partial record is returned
        /// rather than an exception.
        /// </summary>
        private static PlacedTagEvidence BuildPlacedTagEvidence(
            Document document,
            FabricationIdentityNameContext fabricationIdentityContext,
            IndependentTag tag,
            IReadOnlyDictionary<ElementId, IReadOnlyList<string>> renderedTextByTag,
            ProbeCounters counters)
        {
            var errors = new List<string>();
            FamilySymbol tagSymbol = ReadElement(
                () => document.GetElement(tag.GetTypeId()) as FamilySymbol,
                errors,
                "TagSymbol");

            // A tag missing from the measured dictionary, for example after a failed measurement,
            // is treated as having no rendered text.
            IReadOnlyList<string> renderedTextValues = renderedTextByTag.TryGetValue(tag.Id, out IReadOnlyList<string> rawValues)
                ? RenderedTagText.Normalize(rawValues)
                : Array.Empty<string>();
            bool? isOrphaned = ReadValue(
                () => tag.IsOrphaned,
                errors,
                "IsOrphaned");
            // Hosts are read before matching because matching walks this list and refetches each
            // host by its id.
            IReadOnlyList<TaggedHostEvidence> taggedHosts = ReadTaggedHosts(
                document,
                fabricationIdentityContext,
                tag,
                errors);
            (IReadOnlyList<HostParameterMatch> exactParameterMatches, IReadOnlyList<HostParameterMatch> substringParameterMatches, bool parameterMatchesTruncated) = MatchHostParameters(
                document,
                taggedHosts,
                renderedTextValues,
                errors,
                counters);

            return new PlacedTagEvidence(
                tag.Id.GetIdValue(),
                tag.Category?.Id.GetIdValue(),
                ReadName(() => tag.Category?.Name, errors, "CategoryName"),
                ReadName(() => tagSymbol?.Family?.Name, errors, "TagFamilyName"),
                ReadName(() => tagSymbol?.Name, errors, "TagTypeName"),
                renderedTextValues,
                isOrphaned,
                taggedHosts,
                exactParameterMatches,
                substringParameterMatches,
                parameterMatchesTruncated,
                errors);
        }

        /// <summary>
        /// If the tagged ids can't be read, the failure is logged and the tag gets no hosts; ids
        /// that don't resolve to an element are dropped. The remaining hosts are sorted by id.
        /// </summary>
        private static IReadOnlyList<TaggedHostEvidence> ReadTaggedHosts(
            Document document,
            FabricationIdentityNameContext fabricationIdentityContext,
            IndependentTag tag,
            List<string> errors)
        {
            ICollection<ElementId> taggedIds;
            try
            {
                taggedIds = tag.GetTaggedLocalElementIdsCompat();
            }
            catch (Exception ex)
            {
                errors.Add("GetTaggedLocalElementIds: " + ex.Message);
                return Array.Empty<TaggedHostEvidence>();
            }

            return taggedIds
                .Select(document.GetElement)
                .Where(host => host != null)
                .OrderBy(host => host.Id.GetIdValue())
                .Select(host =>
                {
                    (string familyName, string typeName) = RevitDataBuilder.NameResolver.GetFamilyAndTypeName(
                        host,
                        document,
                        fabricationIdentityContext);
                    long hostId = host.Id.GetIdValue();
                    string categoryName = host.Category?.Name;
                    string elementGroup = RevitDataBuilder.ElementGroupResolver.GetGroup(host)?.ToString();
                    string hostFamilyName = familyName;
                    string hostTypeName = typeName;
                    Category category = host.Category;
                    long? categoryId;
                    // A host with no category keeps a null category id instead of failing.
                    if (category == null)
                    {
                        long? emptyCategoryId = null;
                        categoryId = emptyCategoryId;
                    }
                    else
                    {
                        categoryId = category.Id.GetIdValue();
                    }

                    return new TaggedHostEvidence(
                        hostId,
                        categoryName,
                        elementGroup,
                        hostFamilyName,
                        hostTypeName,
                        categoryId);
                })
                .ToArray();
        }

        /// <summary>
        /// For each host, the host and then its type are checked against every built-in parameter
        /// key in TagContentCorrelationReader.ParameterContentTypes. Each non-blank trimmed value
        /// is tested first for an exact match with the rendered text. Only values that fail that
        /// test go to the substring test, so a value lands in at most one list.
        /// </summary>
        private static (
            IReadOnlyList<HostParameterMatch> ExactParameterMatches,
            IReadOnlyList<HostParameterMatch> SubstringParameterMatches,
            bool ParameterMatchesTruncated) MatchHostParameters(
            Document document,
            IReadOnlyList<TaggedHostEvidence> hosts,
            IReadOnlyList<string> renderedTextValues,
            List<string> errors,
            ProbeCounters counters)
        {
            // With no text or no hosts there is nothing to compare, so Revit is not queried at
            // all.
            if (renderedTextValues.Count == 0 || hosts.Count == 0)
            {
                return (Array.Empty<HostParameterMatch>(), Array.Empty<HostParameterMatch>(), false);
            }

            var exactMatches = new List<HostParameterMatch>();
            var substringMatches = new List<HostParameterMatch>();
            bool truncated = false;

            foreach (TaggedHostEvidence host in hosts)
            {
                // TaggedHostEvidence holds only the numeric id, so the element is fetched again;
                // an id that no longer resolves is skipped.
                Element hostElement = document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(host.ElementId));
                if (hostElement == null)
                {
                    continue;
                }

                // The set is created per host, so the same parameter found on two different hosts
                // is recorded once for each.
                var emittedParameterIds = new HashSet<BuiltInParameter>();

                foreach ((Element ownerElement, string ownerRole) in EnumerateParameterOwners(document, hostElement, errors))
                {
                    foreach (BuiltInParameter parameterId in TagContentCorrelationReader.ParameterContentTypes.Keys)
                    {
                        // Counts every attempted lookup, including parameters the owner doesn't
                        // have.
                        counters.ParameterReads++;
                        try
                        {
                            Parameter parameter = ownerElement.get_Parameter(parameterId);
                            if (parameter == null)
                            {
                                continue;
                            }

                            string displayValue = ReadParameterDisplayValue(parameter);
                            string rawValue = ReadParameterRawValue(parameter);
                            // The formatted display string is preferred; the raw value is used
                            // only when the display read gives null, including when it throws.
                            string valueText = displayValue ?? rawValue;
                            // The blank check runs before the dedupe set is touched, so an empty
                            // instance value leaves the type's value of the same parameter free to
                            // be used.
                            if (string.IsNullOrWhiteSpace(valueText))
                            {
                                continue;
                            }

                            // Dedupe per (host element, parameter) so a value found on both the
                            // instance and its type counts only once.
                            if (!emittedParameterIds.Add(parameterId))
                            {
                                continue;
                            }

                            // The trimmed value is both compared and stored in the match, so
                            // surrounding whitespace in the parameter never blocks an exact match.
                            string candidateValue = valueText.Trim();
                            var match = new HostParameterMatch(
                                host.ElementId,
                                ownerRole,
                                parameterId,
                                candidateValue);

                            if (RenderedTagText.ContainsExact(renderedTextValues, candidateValue))
                            {
                                // Once 40 exact matches are held, later exact matches are dropped
                                // and truncated is set; for example, 45 exact hits keep 40 and
                                // report truncated. The substring list keeps filling
                                // independently.
                                if (exactMatches.Count < MaxParameterMatchesPerTag)
                                {
                                    exactMatches.Add(match);
                                }
                                else
                                {
                                    truncated = true;
                                }
                            }
                            else if (RenderedTagText.ContainsSubstring(renderedTextValues, candidateValue))
                            {
                                if (substringMatches.Count < MaxParameterMatchesPerTag)
                                {
                                    substringMatches.Add(match);
                                }
                                else
                                {
                                    truncated = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one parameter is logged under its id, and the loop
                            // moves on to the next parameter.
                            errors.Add($"Parameter[{parameterId}]: {ex.Message}");
                        }
                    }
                }
            }

            return (exactMatches, substringMatches, truncated);
        }

        /// <summary>
        /// Yields the instance first, and its type only when the element has a valid type id that
        /// resolves. Because the caller dedupes per parameter, an instance value always wins over
        /// the same parameter on the type. Being an iterator, the type lookup and any error it logs
        /// happen only as the caller enumerates.
        /// </summary>
        private static IEnumerable<(Element Element, string Role)> EnumerateParameterOwners(
            Document document,
            Element hostElement,
            List<string> errors)
        {
            yield return (hostElement, "Instance");

            Element hostType = null;
            try
            {
                ElementId typeId = hostElement.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                {
                    hostType = document.GetElement(typeId);
                }
            }
            catch (Exception ex)
            {
                errors.Add($"HostType[{hostElement.Id.GetIdValue()}]: {ex.Message}");
            }

            if (hostType != null)
            {
                yield return (hostType, "Type");
            }
        }

        /// <summary>
        /// Any exception becomes null, which lets the caller fall back to the raw value.
        /// </summary>
        private static string ReadParameterDisplayValue(Parameter parameter)
        {
            try
            {
                return parameter.AsValueString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Doubles use "G17" with the invariant culture so the text round-trips to the same double
        /// whatever the user's locale. ElementId values become their numeric id, and any other
        /// storage type gives null.
        /// </summary>
        private static string ReadParameterRawValue(Parameter parameter)
        {
            try
            {
                return parameter.StorageType switch
                {
                    StorageType.Double => parameter.AsDouble()
                        .ToString("G17", CultureInfo.InvariantCulture),
                    StorageType.Integer => parameter.AsInteger()
                        .ToString(CultureInfo.InvariantCulture),
                    StorageType.String => parameter.AsString(),
                    StorageType.ElementId => parameter.AsElementId().GetIdValue()
                        .ToString(CultureInfo.InvariantCulture),
                    _ => null,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Both an exception and a null or whitespace result give null, so blank names are never
        /// stored.
        /// </summary>
        private static string ReadName(Func<string> read, List<string> errors, string fieldName)
        {
            try
            {
                string value = read();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch (Exception ex)
            {
                errors.Add(fieldName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The nullable result lets a failed read be told apart from a real value such as false.
        /// </summary>
        private static T? ReadValue<T>(Func<T> read, List<string> errors, string fieldName)
            where T : struct
        {
            try
            {
                return read();
            }
            catch (Exception ex)
            {
                errors.Add(fieldName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike ReadName, a successful result is returned as is, null included.
        /// </summary>
        private static T ReadElement<T>(Func<T> read, List<string> errors, string fieldName)
            where T : class
        {
            try
            {
                return read();
            }
            catch (Exception ex)
            {
                errors.Add(fieldName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// One instance is shared across all tags in a single Read call, so ParameterReads
        /// accumulates over every tag and host.
        /// </summary>
        private sealed class ProbeCounters
        {
            public int ParameterReads { get; set; }
        }
    }
}
