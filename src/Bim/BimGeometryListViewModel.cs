/*
 * Shows the aggregator's BIM elements as a category tree and keeps hover and selection in the list
 * tied to the CAD scene. The aggregator owns the tree, and this view model only reads it. It flags
 * items as hovered or selected, expands the ancestors of a selection, and raises ElementHovered or
 * ElementSelected carrying the element-bearing items under the affected node. When BIM is
 * supported, the constructor installs a BimSelectionAdapter on the scene's world, and Dispose
 * detaches it. SetSelectedItemById remembers an id it cannot find yet as pending.
 */
using Eltador.Cad;
using Eltador.Cad.Bim;
using Eltador.Cad.ExportedWorld;
using Eltador.Collections;
using Eltador.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Eltador.Cad.ICadEnvironment;

namespace Eltador.ViewModels.Bim;

public sealed partial class BimGeometryListViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of the category tree and of IsBimSupported.
    /// </summary>
    private readonly BimElementsAggregator _bimElementsAggregator;
    private readonly ICadEnvironment _cadEnvironment;
    private readonly ICachedBimDataProvider _cachedBimDataProvider;
    private readonly ILogger _logger;
    /// <summary>
    /// Stays null when BIM is unsupported, and RegisterBimElementsForSelection then does nothing.
    /// </summary>
    private readonly BimSelectionAdapter? _bimSelectionAdapter;

    /// <summary>
    /// Id that SetSelectedItemById could not find in the loaded hierarchy; each call clears it
    /// first.
    /// </summary>
    private ExportId? _pendingBimItemSelection;
    /// <summary>
    /// While true, the SelectedBimElement setter stores the value but skips highlighting, expansion
    /// and the event; ResetApplyingSearchQuery sets it back to false.
    /// </summary>
    private bool _applyingSearchQuery;
    private string? _searchQuery;
    private HierarchicalBimItemViewModel? _hoveredBimElement;
    /// <summary>
    /// When true, the next RaiseElementSelected call raises no event and clears the flag, so it
    /// suppresses exactly one raise.
    /// </summary>
    private bool _reselectionCausedByCollectionChanged;
    private HierarchicalBimItemViewModel? _selectedBimElement;

    public bool IsBimSupported => _bimElementsAggregator.IsBimSupported;
    public EltadorScene Scene { get; }

    public event EventHandler<BimElementInteractionEventArgs>? ElementSelected;
    public event EventHandler<BimElementInteractionEventArgs>? ElementHovered;

    public BimGeometryListViewModel(
        BimElementsAggregator bimElementsAggregator,
        EltadorScene scene,
        ICadEnvironment cadEnvironment,
        ICachedBimDataProvider cachedBimDataProvider,
        ILogger logger)
    {
        _bimElementsAggregator = bimElementsAggregator;
        Scene = scene;

        // Make sure the scene is in interactive mode at all times
        Scene.IsInteractionEnabled = true;
        if (IsBimSupported)
        {
            // The same adapter instance goes both to the world and into the field used for
            // registration.
            Scene.CadWorld.SelectionAdapter = _bimSelectionAdapter = new BimSelectionAdapter(this, scene);
        }

        _cadEnvironment = cadEnvironment;
        _cachedBimDataProvider = cachedBimDataProvider;
        _logger = logger;

        // The weak subscription does not by itself keep this view model alive through the
        // aggregator's collection.
        CollectionChangedWeakEventManager.AddHandler(
            BimElementsByCategory,
            BimElementsByCategory_OnCollectionChanged,
            this);
    }

    // Text message for grid.
    public string? BimListMessage
    {
        get
        {
            // The unsupported message wins over the empty-list placeholder; null means the grid
            // shows no message.
            if (!IsBimSupported)
            {
                return string.Format(
                    Eltador.Localization.Bim.Bim_Unsupported,
                    _cadEnvironment.HostBrandName);
            }

            if (BimElementsByCategory.Count == 0)
            {
                return Eltador.Localization.Bim.Bim_Information_EmptyListPlaceholder;
            }

            return null;
        }
    }

    public IReadOnlyObservableCollection<HierarchicalBimItemViewModel> BimElementsByCategory => _bimElementsAggregator.BimElementsByCategory;

    public string? SearchQuery
    {
        get => _searchQuery;
        set
        {
            // SetProperty returns false for an unchanged value, so the filter reruns only on a
            // real change.
            if (SetProperty(ref _searchQuery, value))
            {
                ApplySearchQuery();
            }
        }
    }

    public HierarchicalBimItemViewModel? HoveredBimElement
    {
        get => _hoveredBimElement;
        set
        {
            // Captured before SetProperty overwrites the field, so the old item's flag can still
            // be cleared.
            var previousBimItem = _hoveredBimElement;
            if (!SetProperty(ref _hoveredBimElement, value))
            {
                return;
            }

            // Reset highlight on previous items
            if (previousBimItem is not null)
            {
                previousBimItem.IsHovered = false;
            }

            // Highlight the hovered items
            if (HoveredBimElement is not null)
            {
                HoveredBimElement.IsHovered = true;
            }

            // Inform subscribers
            var eventArgs = new BimElementInteractionEventArgs(GetAllSingleBimElementsData(value));
            // For a null value the event carries an empty set, so subscribers also learn when
            // hovering ends.
            ElementHovered?.Invoke(this, eventArgs);
        }
    }

    public HierarchicalBimItemViewModel? SelectedBimElement
    {
        get => _selectedBimElement;
        set
        {
            var previousBimItem = _selectedBimElement;
            if (!SetProperty(ref _selectedBimElement, value))
            {
                return;
            }

            // The new value is already stored here, so the previous item keeps IsSelected until a
            // later change.
            if (_applyingSearchQuery)
            {
                // SelectedBimElement is updated while the search query is applied to the BimItems.
                // This happens asynchronously when an invisible item is about to be selected programmatically.
                // In this case, we do not want to show any items as selected.
                return;
            }

            // Reset highlight and expansion on the previous item
            if (previousBimItem is not null)
            {
                previousBimItem.IsSelected = false;
            }

            // Set the state of the new items
            if (SelectedBimElement is not null)
            {
                SelectedBimElement.IsSelected = true;

                // Expand parent items
                ExpandRecursively(SelectedBimElement.Parent);
            }

            // Inform subscribers
            RaiseElementSelected();
        }
    }

    public void SetSelectedItemById(ExportId id)
    {
        // Do not wait for async operations; schedule reselection to happen as soon as possible when the collection is updated
        _pendingBimItemSelection = null;

        var selectedElement = SelectedBimElement?.BimElement;
        // Reselecting the same element would not change the property and would raise nothing, so
        // the event is raised explicitly.
        if (selectedElement is not null && id.Equals(BimElement.GetId(selectedElement)))
        {
            RaiseElementSelected();
            return;
        }

        // Linear search over every element-bearing item; the first match wins if an id occurs
        // twice.
        var singleBimItemVM = GetAllTerminalBimItems()
            .FirstOrDefault(item => id.Equals(BimElement.GetId(item.BimElement)));

        if (singleBimItemVM is null)
        {
            // Registered items not yet finished loading into hierarchy.
            // Reselect the same item once the hierarchy is loaded.
            _pendingBimItemSelection = id;
        }

        // When nothing matched, this clears the current selection while the id stays pending.
        SelectedBimElement = singleBimItemVM;
    }

    public void RaiseElementSelected()
    {
        if (!_reselectionCausedByCollectionChanged)
        {
            var eventArgs = new BimElementInteractionEventArgs(GetAllSingleBimElementsData(SelectedBimElement));
            ElementSelected?.Invoke(this, eventArgs);
        }

        // Cleared on every call, so the suppression never outlives one call.
        _reselectionCausedByCollectionChanged = false;
    }

    private static IEnumerable<BimElementItemData> GetAllSingleBimElementsData(HierarchicalBimItemViewModel? bimItemViewModel)
    {
        // Select is lazy, but the item list is built eagerly; Name and BimElement are read only
        // when enumerated.
        return GetAllTerminalDescendantBimItems(bimItemViewModel).Select(singleItem => new BimElementItemData(singleItem.Name, singleItem.BimElement));
    }

    /// <summary>
    /// Categories in collection order, each flattened as GetAllTerminalDescendantBimItems does.
    /// </summary>
    public IEnumerable<HierarchicalBimItemViewModel> GetAllTerminalBimItems() => BimElementsByCategory.SelectMany(GetAllTerminalDescendantBimItems);

    /// <summary>
    /// Post-order walk that collects every node with a BimElement, leaf or not. For example,
    /// A(element) with children B(element) and C(no element, child D(element)) yields B, D, A.
    /// </summary>
    private static IEnumerable<HierarchicalBimItemViewModel> GetAllTerminalDescendantBimItems(HierarchicalBimItemViewModel? bimItemViewModel)
    {
        List<HierarchicalBimItemViewModel> singleBimItemVMs = [];

        if (bimItemViewModel is null)
        {
            return singleBimItemVMs;
        }

        foreach (var item in bimItemViewModel.Items)
        {
            singleBimItemVMs.AddRange(GetAllTerminalDescendantBimItems(item));
        }

        if (bimItemViewModel.BimElement is not null)
        {
            singleBimItemVMs.Add(bimItemViewModel);
        }

        return singleBimItemVMs;
    }

    private static void ExpandRecursively(HierarchicalBimItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The null-conditional check covers a null Items, and only nodes with children are
        // expanded.
        if (item.Items?.Any() is true)
        {
            item.IsExpanded = true;
        }

        ExpandRecursively(item.Parent);
    }

    public void Dispose()
    {
        // Sets the world's adapter to null whether or not one was installed.
        Scene.CadWorld.SelectionAdapter = null;
    }

    // Registers the geometry of every terminal item with the selection adapter, for the item itself and for all of its parents
    private void RegisterBimElementsForSelection(System.Collections.Generic.IEnumerable<HierarchicalBimItemViewModel> items)
    {
        if (_bimSelectionAdapter != null)
        {
            foreach (var item in items)
            {
                // An ancestor gets one registration per element-bearing descendant, each with that
                // descendant's instances.
                foreach (var singleItem in GetAllTerminalDescendantBimItems(item))
                {
                    // GetAwaiter().GetResult() blocks the caller until loading finishes and
                    // rethrows a failure unwrapped instead of as an AggregateException.
                    var instancesEnumerable = _cachedBimDataProvider.GetInstancesByBimElementAsync(singleItem.BimElement).GetAwaiter().GetResult();
                    // Walks from the item up through every parent to the root.
                    for (HierarchicalBimItemViewModel? iter = singleItem; iter is not null; iter = iter.Parent)
                    {
                        _bimSelectionAdapter.RegisterBimElement(iter, instancesEnumerable);
                    }
                }
            }
        }
    }

    private bool ResetApplyingSearchQuery(Task task)
    {
        // The task argument is unused; the method clears the flag and returns the assigned false.
        return _applyingSearchQuery = false;
    }
}
