using System;
using System.Collections.Generic;

namespace SyneLix.Utils
{
    /// <summary>
    /// A cache that drops the least recently used entries once it holds more than maxCount entries
    /// or more than maxSize by the sizer's measure. A missing key reads as the default value.
    /// </summary>
    public class LRUCache<TKey, TValue>
    {
        private readonly int _maxCount;
        private readonly long _maxSize;
        private readonly Func<TValue, int> _sizer;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Size)>> _entries = new Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Size)>>();
        // Most recently used first; each entry keeps the size it was counted with.
        private readonly LinkedList<(TKey Key, TValue Value, long Size)> _order = new LinkedList<(TKey Key, TValue Value, long Size)>();
        private long _size;

        public LRUCache(int maxCount, long maxSize, Func<TValue, int> sizer)
        {
            _maxCount = maxCount;
            _maxSize = maxSize;
            _sizer = sizer;
        }

        public TValue this[TKey key]
        {
            get
            {
                lock (_entries)
                {
                    if (!_entries.TryGetValue(key, out var node))
                        return default;
                    _order.Remove(node);
                    _order.AddFirst(node);
                    return node.Value.Value;
                }
            }
            set
            {
                lock (_entries)
                {
                    RemoveEntry(key);
                    var size = value == null || _sizer == null ? 0 : _sizer(value);
                    _entries[key] = _order.AddFirst((key, value, size));
                    _size += size;
                    // The newest entry always stays, even when it alone is over the size.
                    while (_order.Count > 1 && (_order.Count > _maxCount || _size > _maxSize))
                        RemoveEntry(_order.Last.Value.Key);
                }
            }
        }

        public void Remove(TKey key)
        {
            lock (_entries)
                RemoveEntry(key);
        }

        /// <summary>
        /// Empties the cache.
        /// </summary>
        public void Purge()
        {
            lock (_entries)
            {
                _entries.Clear();
                _order.Clear();
                _size = 0;
            }
        }

        private void RemoveEntry(TKey key)
        {
            if (!_entries.TryGetValue(key, out var node))
                return;
            _entries.Remove(key);
            _order.Remove(node);
            _size -= node.Value.Size;
        }
    }
}
