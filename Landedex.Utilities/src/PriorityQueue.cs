using System;
using System.Collections.Generic;

namespace Landedex.Utilities
{
    /// <summary>
    /// A binary min-heap: Dequeue and Peek give the smallest item by its CompareTo. Safe to call
    /// from several threads.
    /// </summary>
    public class PriorityQueue<T> where T : IComparable<T>
    {
        private readonly List<T> _items = new List<T>();

        /// <summary>
        /// Count is only a snapshot. Another thread can empty the queue between a Count check and a
        /// Dequeue, so Dequeue can still throw.
        /// </summary>
        public int Count
        {
            get { lock (_items) { return _items.Count; } }
        }

        public void Enqueue(T item)
        {
            lock (_items)
            {
                _items.Add(item);
                int i = _items.Count - 1;
                while (i > 0)
                {
                    // Parent of index i is (i - 1) / 2, e.g. index 5 and index 6 both have parent
                    // 2.
                    int parent = (i - 1) / 2;
                    // Stopping on ties keeps equal items where they are. Equal items do not come
                    // out in the order they were added.
                    if (_items[i].CompareTo(_items[parent]) >= 0)
                    {
                        break;
                    }
                    Swap(i, parent);
                    i = parent;
                }
            }
        }

        public T Peek()
        {
            lock (_items)
            {
                if (_items.Count == 0)
                {
                    throw new InvalidOperationException("The queue is empty.");
                }
                return _items[0];
            }
        }

        public T Dequeue()
        {
            lock (_items)
            {
                if (_items.Count == 0)
                {
                    throw new InvalidOperationException("The queue is empty.");
                }

                var result = _items[0];
                int last = _items.Count - 1;
                // With a single item, last is 0: the root overwrites itself, RemoveAt empties the
                // list, and the loop below stops at once.
                _items[0] = _items[last];
                _items.RemoveAt(last);

                int i = 0;
                while (true)
                {
                    // Children of i are 2i + 1 and 2i + 2, e.g. i = 1 has children 3 and 4.
                    // Indexes past Count mean no child.
                    int left = 2 * i + 1, right = left + 1, smallest = i;
                    if (left < _items.Count && _items[left].CompareTo(_items[smallest]) < 0)
                    {
                        smallest = left;
                    }
                    if (right < _items.Count && _items[right].CompareTo(_items[smallest]) < 0)
                    {
                        smallest = right;
                    }
                    if (smallest == i)
                    {
                        break;
                    }
                    Swap(i, smallest);
                    i = smallest;
                }
                return result;
            }
        }

        private void Swap(int a, int b)
        {
            var tmp = _items[a];
            _items[a] = _items[b];
            _items[b] = tmp;
        }
    }
}
