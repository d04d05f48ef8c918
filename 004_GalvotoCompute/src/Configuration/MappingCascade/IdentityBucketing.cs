namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Compute-layer helper that projects a visibility-filtered sequence of
/// (id, Make, Model) tuples into the <see cref="IdentityBucket{TPayload}"/> rows the cascade
/// builder expects. It lives here so every caller gets the same Make|Model keying without
/// re-implementing the dictionary-collapse + StringComparer.Ordinal ordering.
/// </summary>
public static class IdentityBucketing
{
    /// <summary>
    /// Walks <paramref name="visibleElements"/> ((Id, Make, Model) tuples — caller already
    /// applied the visibility filter), drops rows with an empty Make OR an empty Model,
    /// collapses to one <see cref="IdentityBucket{TPayload}"/> per (Make, Model), and returns
    /// the rows ordered by (Make, Model) ascending ordinal-case-sensitive so the output is
    /// byte-deterministic for every caller.
    /// </summary>
    public static IReadOnlyList<(string Make, string Model, IdentityBucket<TPayload> Bucket)>
        Build<TPayload>(
            IEnumerable<(long ElementId, string Make, string Model, TPayload Representative)>
                visibleElements)
    {
        // Enumeration order here is never used; only the sort below fixes output order.
        var buckets = new Dictionary<(string Make, string Model), (long Id, TPayload Payload, int Count)>();
        foreach (var (elementId, make, model, payload) in visibleElements)
        {
            // Empty label as null sentinel.
            if (make.Length == 0 || model.Length == 0) continue;

            // Tuple equality compares the strings ordinally and case-sensitively, so "Engines" and
            // "engines" land in separate buckets, matching the sort below. A null Make or Model
            // throws at the Length check rather than being skipped.
            var key = (make, model);
            // Count grows whichever id wins. For example, ids 7, 3, 9 in that order give
            // Representative 3 with Count 3. On a tied id the earlier payload stays.
            if (buckets.TryGetValue(key, out var prior))
            {
                // Smallest-Id wins as Representative so the pick is deterministic.
                buckets[key] = elementId < prior.Id
                    ? (elementId, payload, prior.Count + 1)
                    : (prior.Id, prior.Payload, prior.Count + 1);
            }
            else
            {
                buckets[key] = (elementId, payload, 1);
            }
        }

        // (Make, Model) ascending ordinal-case-sensitive. Upper-case 'M' sorts before
        // lower-case 'm' (ordinal byte value), so `Engines` precedes `engines`.
        return buckets
            .OrderBy(entry => entry.Key.Make, StringComparer.Ordinal)
            .ThenBy(entry => entry.Key.Model, StringComparer.Ordinal)
            .Select(entry => (entry.Key.Make, entry.Key.Model,
                              new IdentityBucket<TPayload>(entry.Value.Id, entry.Value.Payload, entry.Value.Count)))
            .ToList();
    }
}
