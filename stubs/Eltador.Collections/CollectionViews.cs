// Replacement for the maker's library Eltador.Collections: filtered and sorted live views over observable sources.
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Eltador.Collections
{
    /// <summary>
    /// Base of the live views: holds the view's items, follows the source's CollectionChanged (and, for items that
    /// notify, their PropertyChanged) and rebuilds the view, raising Reset and Count/indexer changes when it differs.
    /// </summary>
    public abstract class ObservableCollectionViewBase<T> : IReadOnlyObservableCollection<T>, IList, IDisposable
    {
        private readonly IEnumerable<T> _source;
        private readonly HashSet<INotifyPropertyChanged> _watchedItems = new(ReferenceEqualityComparer.Instance);
        private List<T> _items = new();
        private bool _disposed;

        protected ObservableCollectionViewBase(IEnumerable<T> source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            if (_source is INotifyCollectionChanged notifying)
                notifying.CollectionChanged += OnSourceCollectionChanged;
        }

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        public event PropertyChangedEventHandler? PropertyChanged;

        public IEnumerable<T> Source => _source;

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        /// <summary>Builds the view's items from the source's items.</summary>
        protected abstract IEnumerable<T> Project(IEnumerable<T> sourceItems);

        /// <summary>Rebuilds the view from the source.</summary>
        public void Refresh()
        {
            if (_disposed) return;
            var sourceItems = _source.ToList();
            WatchItems(sourceItems);
            var newItems = Project(sourceItems).ToList();
            if (newItems.SequenceEqual(_items))
                return;
            var countChanged = newItems.Count != _items.Count;
            _items = newItems;
            if (countChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void WatchItems(List<T> sourceItems)
        {
            var current = new HashSet<INotifyPropertyChanged>(sourceItems.OfType<INotifyPropertyChanged>(), ReferenceEqualityComparer.Instance);
            foreach (var gone in _watchedItems.Where(i => !current.Contains(i)).ToList())
            {
                gone.PropertyChanged -= OnItemPropertyChanged;
                _watchedItems.Remove(gone);
            }
            foreach (var added in current.Where(i => !_watchedItems.Contains(i)).ToList())
            {
                added.PropertyChanged += OnItemPropertyChanged;
                _watchedItems.Add(added);
            }
        }

        /// <summary>Whether a change of the given property of an item may change the view.</summary>
        protected virtual bool IsRelevantItemChange(string? propertyName) => true;

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (IsRelevantItemChange(e.PropertyName))
                Refresh();
        }

        private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int IndexOf(T item) => _items.IndexOf(item);

        public bool Contains(T item) => _items.Contains(item);

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_source is INotifyCollectionChanged notifying)
                notifying.CollectionChanged -= OnSourceCollectionChanged;
            foreach (var item in _watchedItems)
                item.PropertyChanged -= OnItemPropertyChanged;
            _watchedItems.Clear();
        }

        // read-only IList, so list controls can bind to the view
        bool IList.IsFixedSize => false;
        bool IList.IsReadOnly => true;
        object? IList.this[int index] { get => _items[index]; set => throw new NotSupportedException(); }
        int IList.Add(object? value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        bool IList.Contains(object? value) => value is T t && Contains(t);
        int IList.IndexOf(object? value) => value is T t ? IndexOf(t) : -1;
        void IList.Insert(int index, object? value) => throw new NotSupportedException();
        void IList.Remove(object? value) => throw new NotSupportedException();
        void IList.RemoveAt(int index) => throw new NotSupportedException();
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    }

    /// <summary>A live view of the source's items that pass the filter (all items when there is none).</summary>
    public class FilteredObservableCollectionView<T> : ObservableCollectionViewBase<T>
    {
        private Func<T, bool>? _predicate;

        public FilteredObservableCollectionView(IEnumerable<T> source, Func<T, bool>? predicate = null) : base(source)
        {
            _predicate = predicate;
            Refresh();
        }

        public Func<T, bool>? Predicate => _predicate;

        /// <summary>Applies the current filter again (after the items' filtered state has changed).</summary>
        public void Filter() => Refresh();

        /// <summary>Replaces the filter (null shows all items) and applies it.</summary>
        public void Filter(Func<T, bool>? predicate)
        {
            _predicate = predicate;
            Refresh();
        }

        protected override IEnumerable<T> Project(IEnumerable<T> sourceItems)
            => _predicate == null ? sourceItems : sourceItems.Where(_predicate);
    }

    /// <summary>A live view of the source's items sorted by the comparison (stable: equal items keep the source's order).</summary>
    public class SortedObservableCollectionView<T> : ObservableCollectionViewBase<T>
    {
        private Comparison<T> _comparison;

        public SortedObservableCollectionView(IEnumerable<T> source, Comparison<T> comparison) : base(source)
        {
            _comparison = comparison ?? throw new ArgumentNullException(nameof(comparison));
            Refresh();
        }

        public SortedObservableCollectionView(IEnumerable<T> source, IComparer<T> comparer) : this(source, comparer.Compare)
        {
        }

        /// <summary>Replaces the comparison and sorts again.</summary>
        public void Sort(Comparison<T> comparison)
        {
            _comparison = comparison ?? throw new ArgumentNullException(nameof(comparison));
            Refresh();
        }

        /// <summary>Sorts again (after the items' sort keys have changed).</summary>
        public void Sort() => Refresh();

        protected override IEnumerable<T> Project(IEnumerable<T> sourceItems)
            => sourceItems.Select((item, index) => (item, index))
                .OrderBy(p => p.item, Comparer<T>.Create(_comparison))
                .ThenBy(p => p.index)
                .Select(p => p.item);
    }
}
