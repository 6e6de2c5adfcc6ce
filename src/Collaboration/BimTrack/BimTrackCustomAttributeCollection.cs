using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Eltador.ViewModels.Collaboration.BimTrack;

/// <summary>
/// Custom <see cref="ObservableCollection{T}"/> for storing <see cref="BimTrackCustomAttribute"/>s properties notification and possible other custom logic.
/// <para>Currently, only notifies when any of its items' properties have changed.</para>
/// </summary>
public class BimTrackCustomAttributeCollection : ObservableCollection<BimTrackCustomAttribute>
{
    /// <summary>
    /// Holds all events when any of the <see cref="PropertyChanged"/> of any containing <see cref="BimTrackCustomAttribute"/>s has changed.
    /// </summary>
    public event PropertyChangedEventHandler? CollectionItemPropertyChanged;

    /// <inheritdoc />
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Handlers move with items: removed items are unsubscribed so they stop forwarding changes
        // and stay collectable, added ones are subscribed.
        base.OnCollectionChanged(e);
        if (e.OldItems != null)
            foreach (BimTrackCustomAttribute? item in e.OldItems)
                item.PropertyChanged -= OnItemPropertyChanged;

        if (e.NewItems != null)
            foreach (BimTrackCustomAttribute? item in e.NewItems)
                item.PropertyChanged += OnItemPropertyChanged;
    }

    /// <summary>
    /// The original item is passed as sender so listeners can tell which attribute changed.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        CollectionItemPropertyChanged?.Invoke(sender, e);
}
