/*
 * Keeps an ordered, duplicate-free selection of scene items and tells listeners when it changes. A
 * list keeps the selection order, which is used for event indexes and LastSelected, and a hash set
 * answers membership tests. Every method that changes the selection updates both under a lock on
 * the list, so the two always hold the same items. Single-item changes report Add or Remove with
 * an index, multi-item changes report Reset, and SelectOnly reports Replace.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Eltador.SceneModel;

namespace Eltador.ViewModels.SiteContext
{
    public class SiteContextSelection : ICollection<SceneItem>, INotifyCollectionChanged
    {
        /// <summary>
        /// Mirrors _inner item for item, so Add and Contains can check membership without scanning
        /// the list.
        /// </summary>
        private readonly HashSet<SceneItem> _set = new HashSet<SceneItem>();
        private readonly List<SceneItem> _inner = new List<SceneItem>();

        public int Count => _inner.Count;
        bool ICollection<SceneItem>.IsReadOnly => false;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Returns the newest item still present, or null when empty; after Add(a), Add(b) it is b,
        /// and after a later Remove(b) it is a.
        /// </summary>
        public SceneItem LastSelected
        {
            get
            {
                if (Count == 0)
                    return null;

                var inner = _inner;
                return inner[inner.Count - 1];
            }
        }
        
        /// <summary>
        /// The set check comes first, so an item already selected returns false and raises no
        /// event; the index is taken inside the lock, so adding to a two-item selection reports
        /// index 2.
        /// </summary>
        public bool Add(SceneItem item)
        {
            int idx;
            lock (_inner)
            {
                if (!_set.Add(item))
                    return false;

                _inner.Add(item);
                idx = _inner.Count - 1;
            }

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, idx));
            return true;
        }

        /// <summary>
        /// The interface's Add returns void, so a duplicate is reported by throwing instead of
        /// returning false.
        /// </summary>
        void ICollection<SceneItem>.Add(SceneItem item)
        {
            if (!Add(item))
                throw new ArgumentException("Item already selected", nameof(item));
        }

        public void AddRange(IEnumerable<SceneItem> items)
        {
            // A sequence that is not already a collection is copied once, so Count and the loop
            // below do not enumerate it twice.
            var coll = items as ICollection<SceneItem> ?? items.ToArray();
            switch (coll.Count)
            {
                case 0:
                    return;
                // A single item goes through Add, so listeners get an indexed Add event rather
                // than a Reset.
                case 1:
                    Add(coll.First());
                    break;
                default:
                {
                    bool added = false;
                    lock (_inner)
                    {
                        foreach (var item in coll)
                        {
                            if (_set.Add(item))
                            {
                                _inner.Add(item);
                                added = true;
                            }
                        }
                    }
                    // Input made only of items already selected changes nothing and raises no
                    // event.
                    if (added)
                        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces the whole selection with the arguments; passing none clears it and raises
        /// Reset.
        /// </summary>
        public void SelectOnly(params SceneItem[] items)
        {
            if (items.Length == 0)
            {
                Clear();
                return;
            }
            // Snapshot of the previous contents, passed as the old items of the Replace event.
            var old = new List<SceneItem>(_inner);

            lock (_inner)
            {
                // Putting one item into an empty selection goes through Add and raises Add;
                // passing the item that is already the only selection, by reference, does nothing
                // and raises no event.
                if (items.Length == 1)
                {
                    switch (_inner.Count)
                    {
                        case 0:
                            Add(items[0]);
                            return;
                        case 1 when ReferenceEquals(_inner[0], items[0]):
                            return;
                    }
                }

                _inner.Clear();
                _set.Clear();

                // Duplicates in the argument are skipped, so the list and the set hold each item
                // once.
                foreach (var item in items)
                    if (_set.Add(item))
                        _inner.Add(item);
            }
            
            // The new items are reported as the argument array itself.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, items, old));
        }

        public void Clear()
        {
            lock (_inner)
            {
                _inner.Clear();
                _set.Clear();
            }

            // Reset is raised even when the selection was already empty.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
        
        public bool Contains(SceneItem item)
        {
            lock (_inner)
            {
                return _set.Contains(item);
            }
        }

        public void CopyTo(SceneItem[] array, int arrayIndex)
        {
            lock (_inner)
            {
                _inner.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// The set removal decides whether anything happens; the list position is then looked up
        /// for the event, so removing b from [a, b, c] reports index 1 and leaves [a, c].
        /// </summary>
        public bool Remove(SceneItem item)
        {
            int idx;
            lock (_inner)
            {
                if (!_set.Remove(item))
                    return false;

                idx = _inner.IndexOf(item);
                _inner.RemoveAt(idx);
            }

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, idx));
            return true;
        }

        public void RemoveRange(IEnumerable<SceneItem> items)
        {
            // When the argument is this selection, it is copied to an array first, because
            // removing from the list while enumerating it would make the list's enumerator throw.
            var coll = (ReferenceEquals(items, this) ? null : items as ICollection<SceneItem>) ?? items.ToArray();
            switch (coll.Count)
            {
                case 0:
                    return;
                case 1:
                    Remove(coll.First());
                    break;
                default:
                {
                    lock (_inner)
                    {
                        foreach (var item in coll)
                        {
                            if (_set.Remove(item))
                                _inner.Remove(item);
                        }
                    }

                    // In the multi-item case Reset is raised whether or not any item was actually
                    // removed.
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
                }
            }
        }

        /// <summary>
        /// Yields items in selection order, oldest first.
        /// </summary>
        public IEnumerator<SceneItem> GetEnumerator()
        {
            return _inner.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
