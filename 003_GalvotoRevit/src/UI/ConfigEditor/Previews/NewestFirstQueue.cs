/*
 * Holds at most a fixed number of keyed items and hands back the newest first. Each key appears
 * once and Push moves it to the front; every item that leaves without being taken, by replacement,
 * eviction or Clear, goes to the dropped callback.
 */
namespace Galvoto.Revit.UI.ConfigEditor.Previews {
    /// <summary>Most recently requested item is always taken first.</summary>
    internal sealed class NewestFirstQueue<TKey, TItem> where TKey : notnull {
        readonly int _capacity;
        readonly Action<TItem> _dropped;
        readonly LinkedList<KeyValuePair<TKey, TItem>> _order = new();
        readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TItem>>> _nodes = new();

        public NewestFirstQueue(int capacity, Action<TItem> dropped) {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
            _dropped = dropped ?? throw new ArgumentNullException(nameof(dropped));
        }

        public int Count => _nodes.Count;

        public bool Contains(TKey key) => _nodes.ContainsKey(key);

        public void Push(TKey key, TItem item) {
            // Re-pushing an equal item under a key only moves it forward; a different item
            // replaces it and the old one is dropped.
            if (_nodes.TryGetValue(key, out var existing)) {
                _order.Remove(existing);
                if (!EqualityComparer<TItem>.Default.Equals(existing.Value.Value, item))
                    _dropped(existing.Value.Value);
            }
            _nodes[key] = _order.AddFirst(new KeyValuePair<TKey, TItem>(key, item));
            // Capacity 2, pushes a, b, c: a is evicted and dropped, then TryTake yields c and then
            // b.
            if (_nodes.Count <= _capacity) return;
            var oldest = _order.Last;
            if (oldest is null) return;
            _order.RemoveLast();
            _nodes.Remove(oldest.Value.Key);
            _dropped(oldest.Value.Value);
        }

        public bool TryTake(out TItem item) {
            var first = _order.First;
            if (first is null) {
                item = default!;
                return false;
            }
            // A taken item is not passed to the dropped callback.
            _order.RemoveFirst();
            _nodes.Remove(first.Value.Key);
            item = first.Value.Value;
            return true;
        }

        public void Clear() {
            // Items are copied out and both collections cleared before any callback runs, so
            // callbacks see an empty queue.
            var dropped = _order.Select(pair => pair.Value).ToArray();
            _order.Clear();
            _nodes.Clear();
            foreach (var item in dropped) _dropped(item);
        }
    }
}
