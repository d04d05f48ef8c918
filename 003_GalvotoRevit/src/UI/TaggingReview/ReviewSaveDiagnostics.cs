using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Review;

namespace Galvoto.Revit.UI.TaggingReview
{
    // When the review cannot be saved, record the exception itself and what its
    // inputs looked like.
    // List names, type names, counts and exception names only - nothing here names
    // a document, a view, a tag, or a finding, and no literal record value is ever
    // written down.
    public static class ReviewSaveDiagnostics
    {
        // Diagnostics are best-effort: failing to describe the input never masks
        // the failure.
        public static void Report(
            string stage,
            Exception exception,
            IEnumerable<TaggingReviewNavigationTarget> targets)
        {
            // Log the failure first, so it is recorded even if describing the input throws.
            Trail.Fail(stage, exception);
            try
            {
                foreach (var line in Describe(targets))
                    Trail.Note(stage, line);
            }
            catch (Exception diagnosticsFailure)
            {
                // Only the exception's type name is noted, never its message.
                Trail.Note(stage, "diagnostics failed: " + diagnosticsFailure.GetType().Name);
            }
        }

        private static readonly (string Name, Func<TaggingReviewNavigationTarget, IEnumerable> Get)[] Lists =
        {
            ("LeaderedTagElementIds", static target => target.LeaderedTagElementIds),
            ("IntersectedTagElementIds", static target => target.IntersectedTagElementIds),
            ("RelatedElementIds", static target => target.RelatedElementIds),
            ("ResolvedRelatedElementIds", static target => target.ResolvedRelatedElementIds),
            ("ResolvedLeaderedTagElementIds", static target => target.ResolvedLeaderedTagElementIds),
            ("ResolvedIntersectedTagElementIds", static target => target.ResolvedIntersectedTagElementIds)
        };

        // Grouped by the run-time type of each list. Reading the ids and
        // serializing them are measured as separate steps, so a failure names
        // which one it was.
        public static IReadOnlyList<string> Describe(IEnumerable<TaggingReviewNavigationTarget> targets)
        {
            // OfType drops null targets, so a null entry never reaches a probe.
            var list = targets.OfType<TaggingReviewNavigationTarget>().ToList();
            var result = new List<string>
            {
                "runtime=" + Environment.Version + " json=" + typeof(JsonSerializer).Assembly.GetName().Version
            };

            // One line per list name and run-time type. A name whose lists are all null adds no
            // line.
            foreach (var (name, get) in Lists)
            {
                var probes = list
                    .Select(target => Probe(() => get(target)))
                    .Where(probe => probe != null)
                    .Select(probe => probe!.Value);

                // Distinct results are joined with "|". For example, two lists where one walks
                // fine and one throws InvalidOperationException give
                // "read=ok|InvalidOperationException".
                result.AddRange(probes
                    .GroupBy(probe => probe.Type)
                    .Select(group => name + " type=" + group.Key + " lists=" + group.Count()
                        + " read=" + Distinct(group.Select(probe => probe.Read))
                        + " serialize=" + Distinct(group.Select(probe => probe.Serialize))));
            }
            return result;
        }

        private static (string Type, string Read, string Serialize)? Probe(Func<IEnumerable> get)
        {
            IEnumerable? ids = null;
            var read = Attempt(() => ids = get());
            // A getter that throws is grouped under type "unavailable", with serialization
            // skipped.
            if (read != "ok")
                return (Type: "unavailable", Read: read, Serialize: "skipped");
            // A null list is left out of the counts.
            if (ids == null)
                return null;

            // Walking the ids separately catches lazy sequences that only fail when enumerated.
            var enumerate = Attempt(() => { foreach (var _ in ids) { } });
            // Serialize with the run-time type so the concrete list is what gets tested.
            return (Type: ids.GetType().FullName ?? ids.GetType().Name,
                Read: enumerate,
                Serialize: Attempt(() => JsonSerializer.Serialize(ids, ids.GetType())));
        }

        private static string Attempt(Action action)
        {
            try { action(); return "ok"; }
            catch (Exception exception) { return exception.GetType().Name; }
        }

        private static string Distinct(IEnumerable<string> results) => string.Join("|", results.Distinct());
    }
}
