using DynamicData.Binding;
using Eltador.Cad.Documents;
using Eltador.Collections;
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Metadata view over the site context model, exposing its data in a hierarchical, observable, bindable way.
/// </summary>
public class MetadataView<T> : ObservableObject, IMetadataView where T : SceneItem
{
    /// <summary>
    /// Owner for tracking changes in selection and hightlight to update the <see cref="IsSelected"/> and <see cref="IsHighlighted"/> properties.
    /// </summary>
    private readonly SiteContextPanelViewModel _owner;

    /// <summary>
    /// Dictionary for tracking changes in the owner's collections to appropriately raise property changed notifications for <see cref="IsSelected"/> and <see cref="IsHighlighted"/>.
    /// </summary>
    private readonly IReadOnlyDictionary<IReadOnlyObservableCollection<IMetadataView>, string> _ownerCollectionToPropertyName;

    /// <summary>
    /// Private backing field for the <see cref="IsAnyAncestorHidden"/> property.
    /// </summary>
    private bool _isAnyAncestorHidden = false;

    /// <summary>
    /// Gets the Site Context item for this node.
    /// </summary>
    public T Item { get; }

    /// <summary>
    /// Gets the Site Context item for this node.
    /// </summary>
    SceneItem IMetadataView.Item => Item;

    /// <summary>
    /// Gets the name of this node.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the display name of this node.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets or sets whether this node is selected.
    /// </summary>
    /// <remarks>
    /// For two-way data binding in to the UI of the application.
    /// </remarks>
    public bool IsSelected { get => _owner.IsSelected(this); set => Toggle(_owner.Select, _owner.Deselect, value); }

    /// <summary>
    /// Gets or sets whether this node is hightlighted.
    /// </summary>
    /// <remarks>
    /// For two-way data binding in to the UI of the application.
    /// </remarks>
    public bool IsHighlighted { get => _owner.IsHighlighted(this); set => Toggle(_owner.AddHighlight, _owner.RemoveHighlight, value); }

    /// <summary>
    /// Gets or sets whether this node is hidden from being visible in the site context model.
    /// </summary>
    /// <remarks>
    /// For two-way data binding in to the UI of the application.
    /// </remarks>
    public bool IsHidden
    {
        // Reads the owner's state on every access rather than caching it, so the binding stays
        // correct only because Owner_ItemVisibilityChanged raises a change notification for this
        // property.
        get => _owner.IsHidden(this);
        set
        {
            // Ignore an operation that doesn't actually change anything
            if (value == IsHidden)
            {
                return;
            }

            // Hide and Show are only reached when the state actually flips, so the owner never
            // receives a redundant request for a node that is already in the wanted state.
            if (value)
            {
                _owner.Hide(this);
            }
            else
            {
                _owner.Show(this);
            }
        }
    }

    /// <summary>
    /// Gets whether any ancestor of this node is hidden which means that the item represented by this node is hidden regardless of the state of this node.
    /// </summary>
    /// <remarks>
    /// In line with <see cref="IsHidden"/>, For two-way data binding in to the UI of the application.
    /// </remarks>
    public bool IsAnyAncestorHidden { get => _isAnyAncestorHidden; private set => SetProperty(ref _isAnyAncestorHidden, value); }

    /// <summary>
    /// Gets the parent of this node, or <see langword="null"/> if this is the root node.
    /// </summary>
    public IMetadataView? Parent { get; }

    /// <summary>
    /// Gets the site context metadata of the item of this node; the terrain has the default elevation metadata.
    /// </summary>
    public SiteContextMetaData Data => Item switch
    {
        BuildingItem building => building.MetaData,
        StreetItem street => street.MetaData,
        LandmarkItem landmark => landmark.MetaData,
        TerrainItem => SiteContextElevationMetaData.Default,
        _ => null!,
    };

    /// <summary>
    /// Gets the key for this singleton metadata collection.
    /// </summary>
    public SiteContextMetaDataKey MetaDataKey { get; }

    /// <summary>
    /// Create a <see cref="MetadataView{T}"/> from a name, without an item.
    /// </summary>
    /// <param name="name">The name of this node.</param>
    /// <param name="owner">The owner of this node.</param>
    public MetadataView(string name, SiteContextPanelViewModel owner)
        : this(default, name, name, null, owner)
    {
    }

    /// <summary>
    /// Create a <see cref="MetadataView{T}"/> from an item, using the name as display name.
    /// </summary>
    /// <param name="item">The item for this node.</param>
    /// <param name="name">The name of this node.</param>
    /// <param name="owner">The owner of this node.</param>
    public MetadataView(T item, string name, SiteContextPanelViewModel owner)
        : this(item, name, name, null, owner)
    {
    }

    /// <summary>
    /// Create a <see cref="MetadataView{T}"/> from an item.
    /// </summary>
    /// <param name="item">The item for this node.</param>
    /// <param name="name">The name of this node.</param>
    /// <param name="displayName">The display name of this node.</param>
    /// <param name="owner">The owner of this node.</param>
    public MetadataView(T item, string name, string displayName, SiteContextPanelViewModel owner)
        : this(item, name, displayName, null, owner)
    {
    }

    /// <summary>
    /// Create a <see cref="MetadataView{T}"/> from an item.
    /// </summary>
    /// <param name="item">The item for this node.</param>
    /// <param name="name">The name of this node.</param>
    /// <param name="displayName">The display name of this node.</param>
    /// <param name="parent">The parent of this node.</param>
    /// <param name="owner">The owner of this node.</param>
    public MetadataView(T item, string name, string displayName, IMetadataView? parent, SiteContextPanelViewModel owner)
    {
        // Every property is assigned before the handlers are registered, so a notification
        // arriving mid-construction never sees a null owner or key.
        Item = item;
        Name = name;
        DisplayName = displayName;
        Parent = parent;
        _owner = owner;
        // An item-less node gets the default key. Any SceneItem other than the two handled types
        // is rejected here, so an unsupported item fails at construction rather than later.
        MetaDataKey = Item switch
        {
            SiteContextVisualItem i => i.MetadataKey,
            TerrainItem => TerrainItem.MetaDataKey,
            null => default,
            _ => throw new ArgumentException("Unrecognised item type", nameof(item))
        };

        // Route changes in selection and highlighting in the owner viewmodel to the relevant `IsSelected` or `IsHighlighted` property binding
        _ownerCollectionToPropertyName = new Dictionary<IReadOnlyObservableCollection<IMetadataView>, string>
        {
            { _owner.Selection, nameof(IsSelected) },
            { _owner.Highlighted, nameof(IsHighlighted) }
        };

        // Weak subscriptions keep the long-lived owner collections from holding this node alive
        // after the tree drops it.
        foreach (var i in _ownerCollectionToPropertyName.Keys)
        {
            CollectionChangedWeakEventManager.AddHandler(i, OnOwnerCollectionChanged, this);
        }

        // The weak handler unsubscribes itself through the supplied callback once this node has
        // been collected, so visibility events stop reaching dead nodes.
        _owner.ItemVisibilityChanged += WeakEventHandler.Build<EventHandler>(
            Owner_ItemVisibilityChanged, this, handler => _owner.ItemVisibilityChanged -= handler);
    }

    /// <summary>
    /// The owner's boolean result is discarded, so the setter reports nothing back to the binding.
    /// </summary>
    private void Toggle(Func<IMetadataView, bool> enable, Func<IMetadataView, bool> disable, bool value)
        => (value ? enable : disable)(this);

    private void OnOwnerCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            // Only changes involving this node raise a notification, which avoids every node
            // refreshing on each selection change. Reset carries no item list, so it always
            // raises.
            case NotifyCollectionChangedAction.Add when e.NewItems!.Contains(this):
            case NotifyCollectionChangedAction.Remove when e.OldItems!.Contains(this):
            case NotifyCollectionChangedAction.Reset:
                // The sender is always one of the two owner collections registered as keys, so the
                // lookup finds the property to refresh.
                RaisePropertyChanged(_ownerCollectionToPropertyName[(IReadOnlyObservableCollection<IMetadataView>)sender!]);
                break;
        }
    }

    /// <summary>
    /// A change anywhere in the tree can hide or reveal an ancestor, so both the inherited flag and
    /// this node's own state are re-read on every event.
    /// </summary>
    private void Owner_ItemVisibilityChanged(object? sender, EventArgs e)
    {
        // Goes through the property setter so a change notification is raised only when the
        // inherited value actually differs.
        IsAnyAncestorHidden = _owner.AnyAncestorHidden(this);
        RaisePropertyChanged(nameof(IsHidden));
    }
}
