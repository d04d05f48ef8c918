using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// A single linked-element pick at the point of selection: the linked-element key
/// plus the link-instance view ID captured at pick time.
/// </summary>
internal sealed record LinkedElementPick(ElementKey Key, ElementId LinkedViewId);

/// <summary>
/// The captured picked-element selection: a deterministic, ordered snapshot of
/// ElementKeys plus a write-side projection to host ElementIds (for
/// SetSelectionIds) and a read-side group keyed by link instance (for
/// per-link linked extraction).
/// </summary>
public sealed class ElementSelection
{
    private readonly IReadOnlyList<ElementKey> _elements;
    private readonly IReadOnlyList<ElementId> _hostElementIds;
    private readonly IReadOnlyDictionary<long, IReadOnlyList<ElementKey>> _linkedByInstance;
    private readonly IReadOnlyDictionary<long, ElementId> _linkedViewIdsByInstance;

    public ElementSelection(
        IEnumerable<ElementKey> elements,
        IReadOnlyDictionary<long, ElementId>? linkedViewIdsByInstance = null
    )
    {
        ArgumentNullException.ThrowIfNull(elements);

        // Invalid keys are dropped, duplicates merged and the keys sorted, so the same picks in
        // any order produce the same snapshot.
        var ordered = elements
            .Where(k => k.IsValid)
            .Distinct()
            .OrderBy(k => k)
            .ToArray();
        _elements = ordered;

        // Host keys are converted to Revit ElementId at exactly one boundary (here).
        _hostElementIds = ordered
            .Where(k => k.IsHost)
            .Select(k => k.ElementId!.CreateElementId())
            .ToArray();

        // GroupBy keeps source order, so each link's keys stay sorted.
        _linkedByInstance = ordered
            .Where(k => k.IsLinked)
            .GroupBy(k => k.LinkInstanceId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ElementKey>)g.ToArray());

        // A null map becomes an empty dictionary, so the property is never null.
        _linkedViewIdsByInstance = linkedViewIdsByInstance ?? new Dictionary<long, ElementId>();
    }

    /// <summary>Ordered, deduplicated, valid element keys.</summary>
    public IReadOnlyList<ElementKey> Elements => _elements;

    /// <summary>
    /// Host-model ElementIds for the host-owned subset (write-side boundary
    /// projection only; never used for linked routing).
    /// </summary>
    public IReadOnlyList<ElementId> HostElementIds => _hostElementIds;

    /// <summary>
    /// Keys grouped by link instance id, keyed by the stable link instance id
    /// component for per-link extraction.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlyList<ElementKey>> LinkedByInstance => _linkedByInstance;

    /// <summary>
    /// The link-instance view ID per link instance, registered at pick time.
    /// </summary>
    public IReadOnlyDictionary<long, ElementId> LinkedViewIdsByInstance => _linkedViewIdsByInstance;

    public int Count => _elements.Count;

    public bool IsEmpty => _elements.Count == 0;

    public bool HasHostElements => _hostElementIds.Count > 0;

    public bool HasLinkedElements => _linkedByInstance.Count > 0;

    public static ElementSelection FromHostIds(IEnumerable<ElementId> hostElementIds)
    {
        // Null input returns Empty here, whereas the constructor throws on a null sequence.
        if (hostElementIds is null)
        {
            return Empty;
        }

        return new ElementSelection(
            hostElementIds.Select(id => ElementKey.Host(id.GetIdValue()))
        );
    }

    internal static ElementSelection FromLinkedPicks(
        IEnumerable<LinkedElementPick> picks
    )
    {
        if (picks is null)
        {
            return Empty;
        }

        // The picks are materialized once because they are read twice: for view IDs and for keys.
        var list = picks.ToList();

        if (list.Count == 0)
        {
            return Empty;
        }

        var viewIds = new Dictionary<long, ElementId>();

        foreach (var p in list)
        {
            // The first pick for a link instance fixes its view ID, and later picks of the same
            // instance do not replace it. Host keys add no entry.
            if (p.Key.IsLinked && !viewIds.ContainsKey(p.Key.LinkInstanceId))
            {
                viewIds[p.Key.LinkInstanceId] = p.LinkedViewId;
            }
        }

        return new ElementSelection(list.Select(p => p.Key), viewIds);
    }

    /// <summary>
    /// This single shared instance is returned for null or empty input by both factories.
    /// </summary>
    public static ElementSelection Empty { get; } = new(Array.Empty<ElementKey>());
}
