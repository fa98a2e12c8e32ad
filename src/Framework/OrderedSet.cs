using System;
using System.Collections;
using System.Collections.Generic;

namespace Framework
{
    /// <summary>
    /// A set that keeps its items in insertion order and can be indexed in that order. Adding an item already in the
    /// set keeps its first position.
    /// </summary>
    public class OrderedSet<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly HashSet<T> _set = new HashSet<T>();

        public int Count
        {
            get { return _items.Count; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public bool Add(T item)
        {
            if (!_set.Add(item))
            {
                return false;
            }
            _items.Add(item);
            return true;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Add(item);
            }
        }

        public bool Contains(T item)
        {
            return _set.Contains(item);
        }

        public int RemoveAll(Predicate<T> match)
        {
            _set.RemoveWhere(match);
            return _items.RemoveAll(match);
        }

        public void Clear()
        {
            _items.Clear();
            _set.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
