/*
 * Counts stacked items in a dictionary keyed through a supplied comparer, which decides which
 * items count as the same and caps how many of each may be held. Adding and removing adjust the
 * amount for each item and delete the entry when it reaches zero, raising Added or Removed after
 * each change. Enumeration, Count and CopyTo see distinct items, not total amounts. The
 * predicate-based removals first collect matching keys into a shared scratch list and only then
 * remove them, so the dictionary is not changed while its keys are being iterated.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace User
{
    public partial class Inventory : ICollection<Inventory.IItem>
    {
        public interface IItemComparer : IEqualityComparer<IItem>
        {
            int GetMaxAmount(IItem item);
        }

        public event Action<IItem> Added;
        public event Action<IItem> Removed;

        private Dictionary<IItem, int> _items;
        private IItemComparer _comparer;
        /// <summary>
        /// Scratch list reused by CollectKeysToRemove; it is emptied when that iteration ends.
        /// </summary>
        private List<IItem> _keysToRemove;

        public Inventory(IItemComparer comparer)
        {
            _comparer = comparer;
            _items = new Dictionary<IItem, int>(comparer);
            _keysToRemove = new List<IItem>();
        }

        public IItemComparer Comparer
        {
            get { return _comparer;  }
        }

        public bool Add(IItem item)
        {
            return Add(item, 1);
        }

        public bool Add(IItem item, int amount)
        {
            if (amount < 1) throw new ArgumentOutOfRangeException("Amount must be greater than zero");

            int maxAmount = _comparer.GetMaxAmount(item);

            int currentAmount = 0;

            // An absent item leaves currentAmount at 0, so the first add just stores amount.
            _items.TryGetValue(item, out currentAmount);

            int newAmount = currentAmount + amount;

            // The whole add is refused rather than partly filled: with a cap of 3 and 2 held,
            // adding 2 gives 4, returns false and changes nothing.
            if (newAmount > maxAmount) return false;

            _items[item] = newAmount;

            if (Added != null) Added(item);

            return true;
        }

        public bool Contains(IItem item)
        {
            // Checking null first avoids handing a null key to the dictionary lookup, which would
            // throw.
            if (item == null) return false;

            if (_items.ContainsKey(item)) return true;

            return false;
        }

        public int GetAmount(IItem item)
        {
            int amount = 0;
            _items.TryGetValue(item, out amount);
            return amount;
        }

        public bool Remove(IItem item)
        {
            return Remove(item, 1);
        }

        public bool Remove(IItem item, int amount)
        {
            if (amount < 1) throw new ArgumentOutOfRangeException("Amount must be greater than zero");

            int currentAmount = 0;

            _items.TryGetValue(item, out currentAmount);

            int newAmount = currentAmount - amount;

            // Removing more than is held, including any removal of an absent item, returns false
            // with no change and no event.
            if (newAmount < 0) return false;

            // Dropping the entry at zero keeps Contains, Count and enumeration limited to items
            // actually held.
            if (newAmount == 0)
            {
                _items.Remove(item);
            }
            else
            {
                _items[item] = newAmount;
            }

            if (Removed != null) Removed(item);

            return true;
        }

        public bool RemoveAll(IItem item)
        {
            bool removed = _items.Remove(item);

            if (removed)
            {
                if (Removed != null) Removed(item);
            }

            return removed;
        }

        private IEnumerable<IItem> CollectKeysToRemove(Predicate<IItem> match)
        {
            try
            {
                // All matches are gathered before the first yield, so the caller can remove items
                // while consuming this sequence without altering the dictionary mid-iteration.
                foreach (var key in _items.Keys)
                {
                    if (match(key))
                    {
                        _keysToRemove.Add(key);
                    }
                }
                foreach (var key in _keysToRemove)
                {
                    yield return key;
                }
            }
            finally
            {
                // Runs when the caller's foreach completes or is disposed, leaving the list empty
                // for the next call.
                _keysToRemove.Clear();
            }
        }

        public int RemoveWhere(Predicate<IItem> match)
        {
            int count = 0;
            var keysToRemove = CollectKeysToRemove(match);
            foreach (var key in keysToRemove)
            {
                // Takes one unit per matching item, so larger stacks stay in the inventory; count
                // is the number of items touched, not units removed.
                Remove(key);
                count++;
            }
            return count;
        }

        public int RemoveAllWhere(Predicate<IItem> match)
        {
            int count = 0;
            var keysToRemove = CollectKeysToRemove(match);
            foreach (var key in keysToRemove)
            {
                RemoveAll(key);
                count++;
            }
            return count;
        }

        public void Clear()
        {
            RemoveAllWhere((i) => true);
        }

        public int Count
        {
            // Number of distinct items, not the sum of their amounts.
            get { return _items.Count; }
        }

        public IEnumerator<IItem> GetEnumerator()
        {
            return _items.Keys.GetEnumerator();
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", typeof(Inventory), string.Join(",", _items.Select(i => string.Format("{0} ({1})", i.Key, i.Value)).ToArray()));
        }

        void ICollection<IItem>.Add(IItem item)
        {
            // The bool result is discarded, so an add refused by the cap fails silently through
            // this interface path.
            Add(item);
        }

        void ICollection<IItem>.CopyTo(IItem[] array, int arrayIndex)
        {
            _items.Keys.CopyTo(array, arrayIndex);
        }

        bool ICollection<IItem>.IsReadOnly
        {
            get { return false; }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
