/*
 * Patches a cached list of per-element view visuals with freshly extracted ones. BoundsOf measures
 * one element's paper extent from both its segments and its texts. Merge decides, element by
 * element, whether to drop, replace, keep or append.
 */
using System;
using System.Collections.Generic;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

internal static class ViewVisualsRegionPatch
{
    /// <summary>
    /// Measured bounds of one element — segments AND texts both feed it.
    /// </summary>
    public static PaperRect BoundsOf(ViewVisualElement e)
    {
        var rect = PaperRect.Of(e.Segments);
        foreach (var t in e.Texts)
        {
            // Each text becomes a square centred on its anchor, with a half-size equal to the
            // largest of its height and box sizes; missing box sizes count as 0. Height 2.5 with a
            // box width of 10 gives a square 20 wide.
            var r = Math.Max(t.HeightMm, Math.Max(t.BoxWidthMm ?? 0, t.BoxHeightMm ?? 0));
            rect = rect.Union(new PaperRect(t.X - r, t.Y - r, t.X + r, t.Y + r));
        }

        return rect;
    }

    /// <summary>
    /// Drops cached host elements whose id was removed and cached linked elements whose
    /// CacheLinkKey was removed. Cached entries with a fresh counterpart are replaced in their
    /// cached position, and targeted keys that came back empty are dropped. Remaining fresh
    /// elements are appended in fresh order. Fresh elements with HasAny false are never added.
    /// </summary>
    public static List<ViewVisualElement> Merge(
        IReadOnlyList<ViewVisualElement> cached,
        IReadOnlyList<ViewVisualElement> fresh,
        ISet<long> removedHostIds,
        ISet<(long Link, long Id)> targets)
    {
        var freshByKey = new Dictionary<(long, long), ViewVisualElement>();
        foreach (var e in fresh)
        {
            if (e.HasAny)
            {
                // When fresh repeats a key, the later element wins here.
                freshByKey[e.Key] = e;
            }
        }

        var merged = new List<ViewVisualElement>(cached.Count + freshByKey.Count);
        var replaced = new HashSet<(long, long)>();

        foreach (var old in cached)
        {
            // A negative LinkInstanceId marks an element of the host document.
            if (old.LinkInstanceId < 0 && removedHostIds.Contains(old.ElementId))
            {
                continue;
            }

            if (old.CacheLinkKey != 0 && removedHostIds.Contains(old.CacheLinkKey))
            {
                continue;
            }

            if (freshByKey.TryGetValue(old.Key, out var replacement))
            {
                // Prevents a duplicate cached key from inserting the same replacement twice, and
                // records which fresh keys are already placed.
                if (replaced.Add(old.Key))
                {
                    merged.Add(replacement);
                }

                continue;
            }

            // Polled but it re-tabulated to nothing — drop it rather than drawing the stale copy.
            if (!targets.Contains(old.Key))
            {
                merged.Add(old);
            }
        }

        foreach (var e in fresh)
        {
            // Appends only fresh keys not yet placed, each at most once.
            if (e.HasAny && replaced.Add(e.Key))
            {
                merged.Add(e);
            }
        }

        return merged;
    }
}
