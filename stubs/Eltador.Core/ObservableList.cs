// Replacement for the maker's library Eltador.Core: ObservableList, an observable list that can be filled from a sequence and changed in ranges.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Eltador.Core
{
    public class ObservableList<T> : ObservableCollection<T>, IReadOnlyList<T>
    {
        public ObservableList()
        {
        }

        public ObservableList(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>Adds the items and raises one Reset notification.</summary>
        public void AddRange(IEnumerable<T> items)
        {
            var added = false;
            foreach (var item in items)
            {
                Items.Add(item);
                added = true;
            }
            if (added) RaiseReset();
        }

        /// <summary>Replaces all items and raises one Reset notification.</summary>
        public void ReplaceAll(IEnumerable<T> items)
        {
            var list = items.ToList();
            Items.Clear();
            foreach (var item in list)
                Items.Add(item);
            RaiseReset();
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
