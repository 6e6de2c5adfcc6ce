/*
 * Links BIM list view models to renderer geometry for hover and selection. RegisterBimElement
 * fills two lookups: from any hierarchical view model to its geometry items, and from each
 * geometry item back to its element view model. Renderer mouse events go through the second lookup
 * to set HoveredBimElement or SelectedBimElement on the list view model. The resulting property
 * change notifies the geometry of both the old and new item so their effect is redrawn, and the
 * renderer then asks IsHovered and IsSelected, which use the first lookup. Geometry must be
 * registered before it reacts to the mouse or shows a state.
 */
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.Bim;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GlmSharp;

namespace Eltador.ViewModels
{
    public class BimSelectionAdapter : ICadGeometrySelectionAdapter
    {
        private readonly BimGeometryListViewModel _viewModel;
        private readonly Scene _scene;

        /// <summary>
        /// Keys can be group or element view models, so a parent's set can hold all geometry under
        /// it; repeated registrations merge into the existing set.
        /// </summary>
        private readonly Dictionary<HierarchicalBimItemViewModel, HashSet<CadGeometryItem>> _viewModelToGeometryItems = new ();
        /// <summary>
        /// Only element view models are stored here, so only their geometry reacts to the mouse;
        /// when an item is registered twice, the later element wins.
        /// </summary>
        private readonly Dictionary<CadGeometryItem, BimElementItemViewModel> geometryItemToViewModel = new();

        /// <summary>
        /// The previous values are kept because PropertyChanged carries no old value, and the old
        /// item's geometry must be told to drop its effect.
        /// </summary>
        private HierarchicalBimItemViewModel _lastHovered;
        private HierarchicalBimItemViewModel _lastSelected;

        public BimSelectionAdapter(BimGeometryListViewModel viewModel, Scene scene)
        {
            _viewModel = viewModel;
            _scene = scene;

            // Weak subscription, so the view model does not keep this adapter alive; only the two
            // named properties are handled.
            PropertyChangedWeakEventManager.AddHandler(_viewModel, OnViewModelPropertyChanged, this, nameof(_viewModel.SelectedBimElement),
                nameof(_viewModel.HoveredBimElement));
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            using (_scene.BeginBatchUpdate())
            {
                switch (e.PropertyName)
                {
                    case nameof(BimGeometryListViewModel.SelectedBimElement):
                        // The union covers geometry losing and gaining the effect, and an item in
                        // both sets gets one notification; all of this runs inside one scene batch
                        // update.
                        ForKey(this._lastSelected).Union(ForKey(this._viewModel.SelectedBimElement)).ForEach(i => i.OnEffectChanged());
                        this._lastSelected = this._viewModel.SelectedBimElement;
                        break;
                    case nameof(BimGeometryListViewModel.HoveredBimElement):
                        ForKey(this._lastHovered).Union(ForKey(this._viewModel.HoveredBimElement)).ForEach(i => i.OnEffectChanged());
                        this._lastHovered = this._viewModel.HoveredBimElement;
                        break;
                }

            }
        }

        public bool IsInteractive(CadGeometryItem item) => true;
        /// <summary>
        /// The hovered view model must have been registered, as the dictionary indexer throws for a
        /// missing key.
        /// </summary>
        public bool IsHovered(CadGeometryItem item) => this._viewModel.HoveredBimElement is { } hovered 
                                                       && _viewModelToGeometryItems[hovered].Contains(item);
        public bool IsSelected(CadGeometryItem item) => this._viewModel.SelectedBimElement is { } selected &&
                                                        _viewModelToGeometryItems[selected].Contains(item);

        public void OnRendererAssetMouseInteraction(CadGeometryItem item, EntityInteractionEventKind change,
            EltadorAPI.EntityMouseInteractionParams interactionParams)
        {
            if (geometryItemToViewModel.TryGetValue(item, out var viewModel))
            {
                switch (change)
                {
                    case EntityInteractionEventKind.Entered:
                        this._viewModel.HoveredBimElement = viewModel;
                        break;
                    case EntityInteractionEventKind.Exited:
                        // Cleared only if it still points at this element, so an Entered for the
                        // next element that arrives before this Exited is not undone.
                        if (this._viewModel.HoveredBimElement == viewModel)
                            this._viewModel.HoveredBimElement = null;
                        break;
                    case EntityInteractionEventKind.Clicked:
                        // Any click except a right click selects; a right click leaves the
                        // selection as it is.
                        if (interactionParams.ClickedMouseButtons != EltadorAPI.EntityMouseInteractionMouseButton.RIGHT)
                            this._viewModel.SelectedBimElement = viewModel;
                        break;
                }
            }
        }


        public void RegisterBimElement(HierarchicalBimItemViewModel viewModel, IEnumerable<CadGeometryItem> items)
        {
            if (!_viewModelToGeometryItems.TryGetValue(viewModel, out var hashSet))
                this._viewModelToGeometryItems[viewModel] = new HashSet<CadGeometryItem>(items);
            else
            {
                foreach (var item in items)
                {
                    hashSet.Add(item);
                }
            }

            if (viewModel is BimElementItemViewModel bimItemViewModel)
            {
                foreach (var item in items)
                {
                    this.geometryItemToViewModel[item] = bimItemViewModel;
                }
            }
        }

        /// <summary>
        /// Returns an empty set for null or unregistered keys so callers can Union without checks.
        /// </summary>
        private HashSet<CadGeometryItem> ForKey(HierarchicalBimItemViewModel key)
        {
            if (key is not null && _viewModelToGeometryItems.TryGetValue(key, out var items))
                return items;

            return new HashSet<CadGeometryItem>();
        }

    }
}
