/*
 * Collects the element ids whose visuals are targeted, splitting host elements from elements
 * grouped under their link instance id. A negative link id passed to Add means host. Keys flattens
 * both groups into (link, id) pairs, using -1 for host.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

internal sealed class ViewVisualsTargets
{
    private readonly HashSet<long> _host = new();
    private readonly Dictionary<long, HashSet<long>> _byLink = new();

    public int HostCount => _host.Count;

    /// <summary>
    /// Counts distinct (link, element) pairs rather than links; repeated adds do not raise it.
    /// </summary>
    public int LinkCount { get; private set; }

    public void Add(long linkInstanceId, long elementId)
    {
        if (linkInstanceId < 0)
        {
            _host.Add(elementId);
            return;
        }

        if (!_byLink.TryGetValue(linkInstanceId, out var ids))
        {
            _byLink[linkInstanceId] = ids = new HashSet<long>();
        }

        if (ids.Add(elementId))
        {
            LinkCount++;
        }
    }

    public bool Keeps(long rawLink, long elementId)
    {
        // A raw link of zero or below is treated as host. The id also matches when it is itself a
        // registered link instance id, so that link's instance counts as kept.
        if (rawLink <= 0)
        {
            return _host.Contains(elementId) || _byLink.ContainsKey(elementId);
        }

        return _byLink.TryGetValue(rawLink, out var ids) && ids.Contains(elementId);
    }

    public HashSet<(long Link, long Id)> Keys()
    {
        var keys = new HashSet<(long, long)>();
        foreach (var id in _host)
        {
            // Host keys always use -1, whatever negative link value was given to Add.
            keys.Add((-1L, id));
        }

        foreach (var (link, ids) in _byLink)
        {
            foreach (var id in ids)
            {
                keys.Add((link, id));
            }
        }

        return keys;
    }
}
