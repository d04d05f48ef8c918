// net48 has no PriorityQueue<TElement, TPriority>; this is a binary min-heap with the members the code calls.
namespace System.Collections.Generic;

/// <summary>
/// A binary min-heap kept in a list: the item at i has children at 2i + 1 and 2i + 2, and no child
/// has a smaller priority than its parent. Index 0 is therefore always the smallest. Items with
/// equal priorities come out in no set order.
/// </summary>
public sealed class PriorityQueue<TElement, TPriority>
{
    private readonly List<(TElement Element, TPriority Priority)> _heap = new();
    private readonly IComparer<TPriority> _comparer = Comparer<TPriority>.Default;

    public int Count => _heap.Count;

    public void Enqueue(TElement element, TPriority priority)
    {
        _heap.Add((element, priority));
        var i = _heap.Count - 1;
        while (i > 0)
        {
            var parent = (i - 1) / 2;
            // This is the sift-up step: the new item swaps with its parent only while it is
            // strictly smaller, so an equal priority stops the climb.
            if (_comparer.Compare(_heap[i].Priority, _heap[parent].Priority) >= 0)
                break;
            (_heap[i], _heap[parent]) = (_heap[parent], _heap[i]);
            i = parent;
        }
    }

    public TElement Peek()
    {
        // An empty queue throws here, and Dequeue relies on this check through Peek.
        if (_heap.Count == 0)
            throw new InvalidOperationException("Queue empty.");
        return _heap[0].Element;
    }

    public bool TryDequeue(out TElement element, out TPriority priority)
    {
        if (_heap.Count == 0)
        {
            element = default!;
            priority = default!;
            return false;
        }

        // The priority is read before Dequeue reorders the heap.
        priority = _heap[0].Priority;
        element = Dequeue();
        return true;
    }

    public TElement Dequeue()
    {
        var top = Peek();
        var last = _heap.Count - 1;
        // The last item moves to the root before the tail is removed; with one item it overwrites
        // itself and the loop ends at once. For example, [1, 3, 2] becomes [2, 3], 2 stays at the
        // root because 3 is not smaller, and 1 is returned.
        _heap[0] = _heap[last];
        _heap.RemoveAt(last);
        var i = 0;
        while (true)
        {
            var left = 2 * i + 1;
            if (left >= _heap.Count)
                break;
            // This sifts down toward the smaller child, taking the left one on a tie, and stops
            // once neither child is smaller.
            var smallest = left + 1 < _heap.Count && _comparer.Compare(_heap[left + 1].Priority, _heap[left].Priority) < 0 ? left + 1 : left;
            if (_comparer.Compare(_heap[smallest].Priority, _heap[i].Priority) >= 0)
                break;
            (_heap[i], _heap[smallest]) = (_heap[smallest], _heap[i]);
            i = smallest;
        }
        return top;
    }
}
