using Eltador.Cad.Assets;
using Eltador.SceneModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Eltador.ViewModels.Assets
{
	/// <summary>
	/// Represents the selection of all selected assets.
	/// </summary>
	public class AssetsLayerSelection : ICollection<AssetSceneItem>, INotifyCollectionChanged
	{
		/// <summary>
		/// The set gives fast membership checks and rejects duplicates, while the list keeps
		/// insertion order for LastSelected and indices; both must always hold the same items.
		/// </summary>
		private readonly HashSet<AssetSceneItem> _set = new HashSet<AssetSceneItem>();
		private readonly List<AssetSceneItem> _inner = new List<AssetSceneItem>();

		/// <inheritdoc/>
		public int Count => _inner.Count;

		bool ICollection<AssetSceneItem>.IsReadOnly => false;

		public event NotifyCollectionChangedEventHandler? CollectionChanged;

		/// <summary>
		/// Gets the asset item that was added last.
		/// </summary>
		public AssetSceneItem? LastSelected => Count == 0 ? null : _inner[^1];

		/// <summary>
		/// Adds an asset item.
		/// </summary>
		/// <param name="item">The item to add.</param>
		public bool Add(AssetSceneItem item)
		{
			int newIndex;
			// Events are raised outside the lock, so handlers that call back into this selection
			// do not run while the lock is held.
			lock (_inner)
			{
				if (!_set.Add(item))
				{
					return false;
				}
				_inner.Add(item);
				newIndex = _inner.Count - 1;
			}
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, newIndex));
			return true;
		}

		/// <summary>
		/// The ICollection contract has no return value, so a duplicate add throws instead of
		/// returning false.
		/// </summary>
		void ICollection<AssetSceneItem>.Add(AssetSceneItem item)
		{
			if (!Add(item))
			{
				throw new ArgumentException("Item already selected", nameof(item));
			}
		}

		/// <summary>
		/// Adds a range of asset items.
		/// </summary>
		/// <param name="items">The range of items to add.</param>
		public void AddRange(IEnumerable<AssetSceneItem> items)
		{
			// Materializing the input once avoids enumerating a lazy sequence twice.
			var array = items as ICollection<AssetSceneItem> ?? items.ToArray();
			switch (array.Count)
			{
				case 0:
					return;
				case 1:
					Add(array.First());
					return;
			}
			bool anyAdded = false;
			lock (_inner)
			{
				foreach (var item in array)
				{
					if (_set.Add(item))
					{
						_inner.Add(item);
						anyAdded = true;
					}
				}
			}
			if (anyAdded)
			{
				// One Reset replaces per-item Add events for bulk changes, and nothing is raised
				// when every item was already selected.
				CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
		}

		/// <summary>
		/// Clears the selection and adds a range of asset items.
		/// </summary>
		/// <param name="items">The range of items to add.</param>
		public void SelectOnly(params AssetSceneItem[] items)
		{
			if (items.Length == 0)
			{
				Clear();
				return;
			}
			lock (_inner)
			{
				// A single item on an empty selection, or one equal to the sole selected item,
				// avoids a Reset event.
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
				// Duplicates in items are added only once, keeping the one-to-one rule.
				foreach (var item in items)
				{
					if (_set.Add(item))
					{
						_inner.Add(item);
					}
				}
			}
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Clears the selection. This does not clear the selection state of any of the items that were selected.
		/// </summary>
		public void Clear()
		{
			lock (_inner)
			{
				_inner.Clear();
				_set.Clear();
			}
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Returns a value indicating whether this selection contains the specified item.
		/// </summary>
		/// <param name="item">The item to check.</param>
		/// <returns>True if the item is selected, False otherwise.</returns>
		public bool Contains(AssetSceneItem item)
		{
			lock (_inner)
			{
				return _set.Contains(item);
			}
		}

		/// <summary>
		/// Writes the items of this selection to an array at the specified index.
		/// </summary>
		/// <param name="array">The array to write to.</param>
		/// <param name="arrayIndex">The array index to start writing to.</param>
		public void CopyTo(AssetSceneItem[] array, int arrayIndex)
		{
			lock (_inner)
			{
				_inner.CopyTo(array, arrayIndex);
			}
		}

		/// <summary>
		/// Attempts to remove an item from this selection.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		/// <returns>True if the item was removed, False if it was not in the selection.</returns>
		public bool Remove(AssetSceneItem item)
		{
			int index;
			lock (_inner)
			{
				if (!_set.Remove(item))
				{
					return false;
				}
				// The index is taken before removal so the Remove event reports the position the
				// item had.
				index = _inner.IndexOf(item);
				_inner.RemoveAt(index);
			}
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
			return true;
		}

		/// <summary>
		/// Removes all items in the specified collection from this selection.
		/// </summary>
		/// <param name="items">The items to remove.</param>
		public void RemoveRange(IEnumerable<AssetSceneItem> items)
		{
			var array = (ReferenceEquals(items, this) ? null : items as ICollection<AssetSceneItem>) ?? items.ToArray();
			switch (array.Count)
			{
				case 0:
					return;
				case 1:
					Remove(array.First());
					return;
			}
			lock (_inner)
			{
				foreach (var item in array)
				{
					if (_set.Remove(item))
					{
						_inner.Remove(item);
					}
				}
			}
			// A Reset is raised even when none of the items were selected.
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <inheritdoc />
		public IEnumerator<AssetSceneItem> GetEnumerator() => _inner.GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
