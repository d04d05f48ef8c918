namespace Galvoto.Compute;

/// <summary>
/// Wraps a set so callers can read it but not change it.
/// </summary>
public static class ReadOnlySetHelper
{
    public static IReadOnlySet<T> Create<T>(HashSet<T> set) => new ReadOnlySet<T>(set);

    private sealed class ReadOnlySet<T> : IReadOnlySet<T>
    {
        private readonly HashSet<T> _set;

        public ReadOnlySet(HashSet<T> set) => _set = set ?? throw new ArgumentNullException(nameof(set));

        public int Count => _set.Count;
        public bool Contains(T item) => _set.Contains(item);
        public bool IsProperSubsetOf(IEnumerable<T> other) => _set.IsProperSubsetOf(other);
        public bool IsProperSupersetOf(IEnumerable<T> other) => _set.IsProperSupersetOf(other);
        public bool IsSubsetOf(IEnumerable<T> other) => _set.IsSubsetOf(other);
        public bool IsSupersetOf(IEnumerable<T> other) => _set.IsSupersetOf(other);
        public bool Overlaps(IEnumerable<T> other) => _set.Overlaps(other);
        public bool SetEquals(IEnumerable<T> other) => _set.SetEquals(other);
        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
