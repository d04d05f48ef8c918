/*
 * Thin wrapper over a Dictionary with no locking: Store adds or overwrites the value for a key,
 * and TryGetValue returns false with a default value when the key is absent.
 */
using System.Collections.Generic;

namespace Galvoto.Revit.Runtime;

internal sealed class SuccessfulReadCache<TKey, TValue>
    where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> _values = new();

    public bool TryGetValue(TKey key, out TValue value) => _values.TryGetValue(key, out value!);

    public void Store(TKey key, TValue value)
    {
        _values[key] = value;
    }
}
