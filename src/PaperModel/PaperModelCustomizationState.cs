/*
 * Runs an interactive session in which the user selects scene assets to toggle in or out of the
 * paper-model instance filter. TryEnable gets a scene from the factory, turns on selection
 * interaction and listens to the selection collection so HasChanges notifications fire.
 * ApplyChanges then flips each selected asset's persistent id in the stored filter list and writes
 * the list back. TryDisable turns interaction off and drops the scene, so ApplyChanges is only
 * valid between TryEnable and TryDisable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.RendererApi;
using Eltador.ViewModels.RendererAssetLibrary;

namespace Eltador.ViewModels.PaperModel
{
    public class PaperModelCustomizationState : ObservableObject
    {
        private readonly Func<EltadorScene> _sceneFactory;
        private readonly ISettingsDataProvider _settingsDataProvider;
        private EltadorScene? _scene;

        public PaperModelCustomizationState(Func<EltadorScene> sceneFactory, ISettingsDataProvider settingsDataProvider)
        {
            _sceneFactory = sceneFactory;
            _settingsDataProvider = settingsDataProvider;
        }

        public bool HasChanges => (_scene is not null) && (_scene.Assets.SelectedAssets is {Count: > 0});

        public bool TryEnable()
        {
            _scene = _sceneFactory();
            if (_scene is null)
            {
                return false;
            }

            _scene.IsInteractionEnabled = true;
            _scene.Assets.ActiveTool = AssetInteractionTool.Selection;
            // Every selection change re-raises HasChanges, so bound views can enable or disable
            // their apply action.
            CollectionChangedWeakEventManager.AddHandler(_scene.Assets.SelectedAssets, OnSelectedAssetsCollectionChanged, this);

            return true;
        }

        public bool TryDisable()
        {
            if (_scene is null)
            {
                return false;
            }

            _scene.IsDragSelectionEnabled = false;
            _scene.IsInteractionEnabled = false;
            _scene.Assets.ActiveTool = null;
            // Clearing the scene makes HasChanges false, and a second TryDisable then returns
            // false.
            _scene = null;

            return true;
        }

        public void ApplyChanges()
        {
            var filterInstancesSetting = _settingsDataProvider.CurrentSettingsData.GetSetting<PaperModelFilterInstances>();
            var persistentIds = new HashSet<CadPersistentId>(PaperModelConvert.Parse(filterInstancesSetting.Value.Value));

            // Each id is toggled, which gives the symmetric difference of the stored list and the
            // selection. Example: stored {A, B} and selected {B, C} give {A, C}. Selected assets
            // without a persistent id are skipped.
            foreach (var persistentId in _scene!.Assets.SelectedAssets!.Where(assetItem => assetItem.PersistentId.HasValue).Select(assetItem => assetItem.PersistentId!.Value))
            {
                // Throw in/out of collection
                var wasAlreadyInCollection = persistentIds.Remove(persistentId);
                if (!wasAlreadyInCollection)
                {
                    persistentIds.Add(persistentId);
                }
            }

            // Updating filter persistent Ids
            filterInstancesSetting.Value.Value = PaperModelConvert.Format(persistentIds);
        }

        private void OnSelectedAssetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
        {
            RaisePropertyChanged(nameof(HasChanges));
        }
    }
}
