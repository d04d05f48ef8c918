using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Finds the first parameter of an element with a given stable key.
///
/// This keeps the first parameter of each stable key, in the element's own
/// iteration order, and walks the element's parameter list at most once
/// however many keys it is asked for.
/// </summary>
internal sealed class ParameterSyncParameterLookup : IDisposable
{
    /// <summary>
    /// Keyed by the element id value, so two Element objects with the same id share one cached
    /// walk.
    /// </summary>
    private readonly Dictionary<long, ElementParameterKeys> _byElement = new();

    public Parameter? FindFirst(Element element, string stableKey)
    {
        var elementId = element.Id.GetIdValue();

        if (!_byElement.TryGetValue(elementId, out var keys))
        {
            // The parameter list is not read here; walking starts only on the first key asked for.
            keys = new ElementParameterKeys(element);
            _byElement.Add(elementId, keys);
        }

        return keys.FindFirst(stableKey);
    }

    public void Dispose()
    {
        foreach (var keys in _byElement.Values)
            keys.Dispose();
        // Cleared after disposing, so a later lookup starts a fresh walk instead of reusing a
        // closed enumerator.
        _byElement.Clear();
    }

    /// <summary>
    /// One element's parameter list, read at most as far as the first key of
    /// interest. The keys read on the way are all remembered, so a second
    /// lookup of a key already read needs no further walk, while a key not yet
    /// read walks only the part of the list that has not been read yet.
    /// </summary>
    private sealed class ElementParameterKeys : IDisposable
    {
        private readonly Dictionary<string, Parameter?> _firstByKey;
        private IEnumerator<Parameter>? _unscanned;

        public ElementParameterKeys(Element element)
        {
            // Ordinal, to match the ordinal comparison used when scanning for the wanted key.
            _firstByKey = new Dictionary<string, Parameter?>(StringComparer.Ordinal);
            _unscanned = element.Parameters.Cast<Parameter>().GetEnumerator();
        }

        public Parameter? FindFirst(string stableKey)
        {
            if (_firstByKey.TryGetValue(stableKey, out var parameter))
                return parameter;

            // A null enumerator means the list has been fully read, so a miss returns at once.
            while (_unscanned is not null && _unscanned.MoveNext())
            {
                var next = _unscanned.Current;
                var nextKey = ParameterSyncRuntimeHelpers.BuildStableKey(next);

                // Only the first of each key is kept, and every key read on
                // the way is remembered, so stopping at the first match loses
                // nothing.
                if (_firstByKey.TryAdd(nextKey, next)
                    && string.Equals(nextKey, stableKey, StringComparison.Ordinal))
                {
                    return next;
                }
            }

            // The list is exhausted: releasing the enumerator makes every later miss skip the
            // walk, while keys already read stay cached.
            Dispose();
            return null;
        }

        public void Dispose()
        {
            _unscanned?.Dispose();
            _unscanned = null;
        }
    }
}
