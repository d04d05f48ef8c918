/*
 * Keeps string key-value pairs in a ConcurrentDictionary for the lifetime of the process, with
 * nothing persisted. Every method rejects a null or empty key with ArgumentException.
 */
using System;
using System.Collections.Concurrent;
using Galvoto.Revit.Host.Abstractions;

namespace Galvoto.Revit.Host;

/// <summary>
/// Thread-safe in-memory session store.
/// </summary>
public sealed class SessionStore : ISessionStore
{
    private readonly ConcurrentDictionary<string, string> _store = new();

    public string? Get(string key)
    {
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Key must not be null or empty.", nameof(key));

        // A missing key returns null instead of throwing.
        return _store.TryGetValue(key, out string? value) ? value : null;
    }

    public void Set(string key, string value)
    {
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Key must not be null or empty.", nameof(key));
        if (value == null)
            throw new ArgumentNullException(nameof(value));

        // The indexer overwrites any existing value for the key.
        _store[key] = value;
    }

    public void Remove(string key)
    {
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Key must not be null or empty.", nameof(key));

        // Removing a key that is not present does nothing.
        _store.TryRemove(key, out _);
    }
}
