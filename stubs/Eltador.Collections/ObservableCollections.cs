// Replacement for the maker's library Eltador.Collections: read-only observable collections, batch-update and thread-safe collections.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Eltador.Collections
{
    /// <summary>A read-only list that reports changes of its items and of its Count (also a non-generic IList, so list controls can bind to it).</summary>
    public interface IReadOnlyObservableCollection<out T> : IReadOnlyList<T>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        new int Count { get; }

        new T this[int index] { get; }
    }

    /// <summary>Read-only observable wrapper over an <see cref="ObservableCollection{T}"/>.</summary>
    public class ReadOnlyObservableCollection<T> : System.Collections.ObjectModel.ReadOnlyObservableCollection<T>, IReadOnlyObservableCollection<T>
    {
        public ReadOnlyObservableCollection(ObservableCollection<T> list) : base(list)
        {
        }

        public new event PropertyChangedEventHandler? PropertyChanged
        {
            add => ((INotifyPropertyChanged)this).PropertyChanged += value;
            remove => ((INotifyPropertyChanged)this).PropertyChanged -= value;
        }
    }

    /// <summary>
    /// An observable collection whose bulk changes can be collected into a single Reset notification
    /// (inside <see cref="BatchUpdate"/>, or with the Batch*Range methods).
    /// </summary>
    public class BatchUpdateObservableCollection<T> : ObservableCollection<T>, IReadOnlyObservableCollection<T>
    {
        private int _batchDepth;
        private bool _changedInBatch;

        public BatchUpdateObservableCollection()
        {
        }

        public BatchUpdateObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        public bool IsInBatchUpdate => _batchDepth > 0;

        /// <summary>Starts a batch; notifications are held back until the returned scope is disposed, then one Reset is raised.</summary>
        public IDisposable BatchUpdate()
        {
            _batchDepth++;
            return Disposable.Create(EndBatch);
        }

        private void EndBatch()
        {
            if (--_batchDepth > 0 || !_changedInBatch) return;
            _changedInBatch = false;
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            base.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void BatchAddRange(IEnumerable<T> items)
        {
            using (BatchUpdate())
                foreach (var item in items.ToList())
                    Add(item);
        }

        public void BatchRemoveRange(IEnumerable<T> items)
        {
            using (BatchUpdate())
                foreach (var item in items.ToList())
                    Remove(item);
        }

        public void BatchReplace(IEnumerable<T> items)
        {
            using (BatchUpdate())
            {
                var list = items.ToList();
                Clear();
                foreach (var item in list)
                    Add(item);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_batchDepth > 0)
            {
                _changedInBatch = true;
                return;
            }
            base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_batchDepth > 0)
            {
                _changedInBatch = true;
                return;
            }
            base.OnPropertyChanged(e);
        }
    }

    /// <summary>
    /// An observable collection that may be written from any thread: writes are serialized by a lock and
    /// change notifications are raised on the dispatcher's thread.
    /// </summary>
    public class ThreadSafeWriteAccessObservableCollection<T> : ObservableCollection<T>, IReadOnlyObservableCollection<T>
    {
        private readonly IDispatcher _dispatcher;
        private readonly object _lock = new();

        public ThreadSafeWriteAccessObservableCollection(IDispatcher dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public object SyncRoot => _lock;

        protected override void InsertItem(int index, T item)
        {
            lock (_lock) base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            lock (_lock) base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            lock (_lock) base.SetItem(index, item);
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            lock (_lock) base.MoveItem(oldIndex, newIndex);
        }

        protected override void ClearItems()
        {
            lock (_lock) base.ClearItems();
        }

        public T[] ToArraySafe()
        {
            lock (_lock) return this.ToArray();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_dispatcher.CheckAccess()) base.OnCollectionChanged(e);
            else _dispatcher.Invoke(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_dispatcher.CheckAccess()) base.OnPropertyChanged(e);
            else _dispatcher.Invoke(() => base.OnPropertyChanged(e));
        }
    }
}
