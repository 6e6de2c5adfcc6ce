using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

using Eltador.Collections;

namespace Eltador.ViewModels.Collaboration;

/// <summary>Represents a collection of comments on a <see cref="CollaborationIssue"/> instance.</summary>
public class CollaborationIssueCommentCollection : ObservableObject, IReadOnlyObservableCollection<CollaborationIssueComment>
{
	private readonly Func<Task<CollaborationIssueComment[]>>? _generator;
	private readonly Lazy<ObservableCollection<CollaborationIssueComment>> _inner;

	private Task? _loadTask;

	private bool _isLoading;

	/// <summary>
	/// Reading Inner creates the list on first access, and with a generator that first access also
	/// starts loading.
	/// </summary>
	private ObservableCollection<CollaborationIssueComment> Inner => _inner.Value;

	/// <inheritdoc/>
	public CollaborationIssueComment this[int index] => Inner[index];

	/// <inheritdoc/>
	public int Count => Inner.Count;

	/// <summary>Gets a value indicating whether this collection is currently loading its items.</summary>
	/// <remarks>
	/// This value is always <see langword="false"/> unless the collection was initialized with a generator function,
	/// which returns a new list of items every time it's invoked.
	/// </remarks>
	public bool IsLoading
	{
		get => _isLoading;
		private set => SetProperty(ref _isLoading, value);
	}

	/// <inheritdoc cref="INotifyCollectionChanged.CollectionChanged"/>
	public event NotifyCollectionChangedEventHandler? CollectionChanged
	{
		// Subscribing forces Inner to be created, and with a generator that starts loading.
		add => Inner.CollectionChanged += value;
		remove => Inner.CollectionChanged -= value;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CollaborationIssueCommentCollection"/> class with the given
	/// <paramref name="comments"/>.
	/// <param name="comments">The (optional) comments.</param>
	/// </summary>
	public CollaborationIssueCommentCollection(IEnumerable<CollaborationIssueComment>? comments = null)
	{
		// WHY ALL THIS WEIRD CODE?!
		// Since the ObservableCollection created here may not actually exist until it's needed, we want to put all the
		// direct initialization we can in here. I doubt whether it even makes any difference at all, but let's keep
		// this pattern consistent to make it more likely that it helps.
		_inner = new Lazy<ObservableCollection<CollaborationIssueComment>>(() =>
			{
				var inner = new ObservableCollection<CollaborationIssueComment>(comments ?? Enumerable.Empty<CollaborationIssueComment>());
				inner.CollectionChanged += OnInner_CollectionChanged;
				// With fixed comments there is nothing to load, so a completed task is stored and
				// waits on _loadTask return at once.
				_loadTask = Task.FromResult(true);
				// Notifies that IsLoading is settled, since the list is complete at creation.
				RaisePropertyChanged(nameof(IsLoading));
				return inner;
			});
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CollaborationIssueCommentCollection"/> class with the specified
	/// <paramref name="generator"/> function.
	/// </summary>
	/// <param name="generator">The generator function.</param>
	public CollaborationIssueCommentCollection(Func<Task<CollaborationIssueComment[]>> generator)
	{
		_generator = generator;
		_inner = new Lazy<ObservableCollection<CollaborationIssueComment>>(() =>
			{
				// We need this to be able to call methods on the UI thread.
				var mainThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext();

				// Update property to enable progress bar or similar in UI layer.
				IsLoading = true;

				// Start generation task. We need the result handler to be invoked on the UI thread, otherwise we'll get
				// exceptions.
				_loadTask = generator()
					.ContinueWith(HandleGeneratorResult, mainThreadScheduler);

				// This lazy value is for the collection of items themselves.
				return [];
			});
	}

	/// <inheritdoc/>
	public int IndexOf(CollaborationIssueComment item) => Inner.IndexOf(item);

	/// <inheritdoc/>
	public bool Contains(CollaborationIssueComment item) => Inner.Contains(item);

	private void HandleGeneratorResult(Task<CollaborationIssueComment[]> task)
	{
		// Remember: This must only be invoked on the UI thread.
		if (task.IsCompletedSuccessfully)
			task.Result.ForEach(Inner.Add);

		IsLoading = false;
	}

	private void OnInner_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// Count is read from Inner, so each change to the list is reported as a Count change.
		RaisePropertyChanged(nameof(Count));
	}

	/// <summary>
	/// If this collection was created with a generator, it reloads the collection using the generator. Otherwise
	/// this method has no effect.
	/// </summary>
	public async Task RefreshAsync()
	{
		if (_generator is null)
			return;

		// If the initial load hasn't finished yet, there's nothing to refresh; we just wait for it instead.
		var currentLoadTask = _loadTask;
		// A null or still-running task means the first load is pending or in progress, so no
		// reload starts.
		if (currentLoadTask?.IsCompleted != true)
		{
			// Reading Inner starts the first load if it has not started yet, which assigns
			// _loadTask.
			_ = Inner;

			// Accessing Inner forces a generation task to start, so we wait for it to finish.
			if (_loadTask is not null)
				await _loadTask;

			return;
		}

		// Clear the collection and start reloading.
		Inner.Clear();
		IsLoading = true;
		try
		{
			var generationTask = _generator();
			// Stored so AppendAsync waits for this reload and adds its comment after the reloaded
			// items.
			_loadTask = generationTask;
			(await generationTask).ForEach(Inner.Add);
		}
		finally
		{
			// IsLoading is cleared even when the generator throws; the exception still reaches the
			// caller.
			IsLoading = false;
		}
	}

	/// <summary>Adds the specified comment to the end of this collection.</summary>
	/// <param name="comment">The comment to add.</param>
	public async Task AppendAsync(CollaborationIssueComment comment)
	{
		// Accessing Inner first ensures any generation task has been started, so the comment ends up after the
		// loaded items.
		var inner = Inner;

		// Next up, we check for an active load task. If it exists, we first have to wait for it to finish loading before
		// adding our Comment to the end of the collection. If no load task exists, we get straight to adding the item.
		if (_loadTask is not null)
			await _loadTask;

		// Added after any pending load, so the new comment lands after the loaded comments instead
		// of among them.
		inner.Add(comment);
	}

	/// <inheritdoc cref="IEnumerable{T}.GetEnumerator"/>
	public IEnumerator<CollaborationIssueComment> GetEnumerator()
	{
		return Inner.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator() => Inner.GetEnumerator();

	// INCOMPLETE IMPLEMENTATION DOWN HERE, BUT IT SERVES ITS PURPOSE AS A READ ONLY INTERFACE IMPLEMENTATION.
	bool IList.Contains(object? value) => ((IList)Inner).Contains(value);

	int IList.IndexOf(object? value) => ((IList)Inner).IndexOf(value);

	void ICollection.CopyTo(Array array, int arrayIndex) => ((ICollection)Inner).CopyTo(array, arrayIndex);

	object? IList.this[int index]
	{
		get => Inner[index];
		set => throw new NotSupportedException();
	}

	bool IList.IsFixedSize => false;
	bool IList.IsReadOnly => true;
	bool ICollection.IsSynchronized => false;
	object? ICollection.SyncRoot => null;
	void IList.Insert(int index, object? item) => throw new NotSupportedException();
	void IList.RemoveAt(int index) => throw new NotSupportedException();
	int IList.Add(object? value) => throw new NotSupportedException();
	void IList.Clear() => throw new NotSupportedException();
	void IList.Remove(object? value) => throw new NotSupportedException();
}
