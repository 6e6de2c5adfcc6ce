/*
 * Keeps per-view data (favorite flag, linked visual-settings preset, light preset and sun
 * position) stored inside the renderer's active document, and resolves it again for callers.
 * Storage goes through two providers, one for view entries and one for settings presets, which the
 * constructor creates for the observed document. Saves, removals, successful property writes and
 * provider DataChanged events all end in EltadorViewsDataChanged. UpdateViewsDataAsync and
 * UpdateViewReferenceNameAsync share one single-entry lock and return early while an editing
 * session from BeginEditingOperation is open. Most lookups build a fresh provider for the view's
 * own document, and any exception they hit yields a negative answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.Renderer;
using Eltador.ViewModels.EltadorViews;
using Eltador.ViewModels.LightManagement;

namespace Eltador.ViewModels.ViewManagement;

public partial class EltadorViewDataManager : ObservableObject, IEltadorViewDataManager
{
    private readonly IEmbeddedEltadorViewsProviderFactory _embeddedEltadorViewsProviderFactory;
    private readonly IEmbeddedSettingsProviderFactory _embeddedSettingsProviderFactory;
    private readonly ICadViews _cadViews;
    private readonly VisualSettingsManager _visualSettingsManager;
    private readonly IRendererActiveDocumentObserver _rendererDocumentObserver;
    private readonly ILogger _logger;
    private IEmbeddedEltadorViewsProvider _embeddedEltadorViewsProvider;
    private IEmbeddedSettingsProvider _embeddedSettingsProvider;
    private readonly ILightManagement _lightManagement;
    private EditingOperationSession _editingOperation;
    /// <summary>
    /// Every assignment, including the one in the session constructor and the reset in Dispose,
    /// raises PropertyChanged for IsEditingOperationInProgress, so bound views see a session open
    /// and close.
    /// </summary>
    private EditingOperationSession EditingOperation
    {
        get => _editingOperation;
        set
        {
            _editingOperation = value;
            RaisePropertyChanged(nameof(IsEditingOperationInProgress));
        }
    }

    public bool IsEditingOperationInProgress => _editingOperation is not null;

    public event EventHandler<EventArgs> EltadorViewsDataChanged;

    /// <summary>
    /// Only one session can exist at a time, and a second call throws while the first is
    /// undisposed. Dispose the returned object to end the session; until then the cleanup and
    /// rename handlers skip their work.
    /// </summary>
    public IDisposable BeginEditingOperation()
    {
        if (IsEditingOperationInProgress)
        {
            throw new InvalidOperationException("An editing operation is already in progress.");
        }

        return new EditingOperationSession(this);
    }

    /// <summary>
    /// Registers itself as the manager's current session on construction and clears that slot on
    /// dispose.
    /// </summary>
    private class EditingOperationSession : Disposable
    {
        private readonly EltadorViewDataManager _viewDataManager;

        public EditingOperationSession(EltadorViewDataManager viewDataManager)
        {
            _viewDataManager = viewDataManager;
            _viewDataManager.EditingOperation = this;
        }

        protected override void Dispose(bool disposing)
        {
            // The identity check means disposing a stale session cannot clear a newer one that
            // replaced it.
            if (disposing && _viewDataManager.EditingOperation == this)
            {
                _viewDataManager.EditingOperation = null;
            }
        }
    }

    public EltadorViewDataManager(
        IEmbeddedEltadorViewsProviderFactory embeddedEltadorViewsProviderFactory,
        IEmbeddedSettingsProviderFactory embeddedSettingsProviderFactory,
        ICadViews cadViews,
        VisualSettingsManager visualSettingsManager,
        IRendererActiveDocumentObserver rendererDocumentObserver,
        ILogger logger,
        ILightManagement lightManagement)
    {
        _embeddedEltadorViewsProviderFactory = embeddedEltadorViewsProviderFactory;
        _embeddedSettingsProviderFactory = embeddedSettingsProviderFactory;
        _cadViews = cadViews;
        _visualSettingsManager = visualSettingsManager;
        _rendererDocumentObserver = rendererDocumentObserver;
        _logger = logger;
        _lightManagement = lightManagement;

        // Every subscription goes through a weak-event helper with this manager as owner. The CAD
        // view subscriptions also get a callback that detaches the handler from ViewChanged or
        // ViewRemoved.
        PropertyChangedWeakEventManager.AddHandler(_rendererDocumentObserver, RendererDocumentObserver_PropertyChanged, this);
        _cadViews.ViewChanged += WeakEventHandler.Build<ViewChangedEventArgs>(
            CadViews_UpdateViewReferenceOnViewRenamed,
            this,
            h => _cadViews.ViewChanged -= h);
        _cadViews.ViewRemoved += WeakEventHandler.Build<ViewRemovedEventArgs>(
            CadViews_OnViewRemoved,
            this,
            h => _cadViews.ViewRemoved -= h);
        PropertyChangedWeakEventManager.AddHandler(_visualSettingsManager, VisualSettingsManager_OnAllPresetsChanged, this, "AllPresets");

        // Runs after the subscriptions so both providers exist for the current document before the
        // constructor returns; if no document is observed, both stay null.
        UpdateEmbeddedEltadorViewsProvider();
        UpdateEmbeddedSettingsProvider();
    }

    /// <summary>
    /// Any old provider is detached first, so events from a previous document never raise
    /// EltadorViewsDataChanged after a switch.
    /// </summary>
    private void UpdateEmbeddedEltadorViewsProvider()
    {
        if (_embeddedEltadorViewsProvider is not null)
        {
            _embeddedEltadorViewsProvider.DataChanged -= EmbeddedEltadorViewsProvider_DataChanged;
            _embeddedEltadorViewsProvider = null;
        }

        // IsSourceAccessible is compared with != false, so an unknown (null) accessibility still
        // counts as accessible and gets a provider; only an explicit false blocks it.
        if (_rendererDocumentObserver.Source is not null && _rendererDocumentObserver.IsSourceAccessible != false)
        {
            _embeddedEltadorViewsProvider = _embeddedEltadorViewsProviderFactory.CreateForDocument(_rendererDocumentObserver.Source);
            _embeddedEltadorViewsProvider.DataChanged += EmbeddedEltadorViewsProvider_DataChanged;
        }
    }

    /// <summary>
    /// Same detach-then-recreate pattern as the views provider, applied to the settings provider;
    /// its changes also surface as EltadorViewsDataChanged.
    /// </summary>
    private void UpdateEmbeddedSettingsProvider()
    {
        if (_embeddedSettingsProvider is not null)
        {
            _embeddedSettingsProvider.DataChanged -= EmbeddedSettingsProvider_DataChanged;
            _embeddedSettingsProvider = null;
        }

        if (_rendererDocumentObserver.Source is not null && _rendererDocumentObserver.IsSourceAccessible != false)
        {
            _embeddedSettingsProvider = _embeddedSettingsProviderFactory.CreateForDocument(_rendererDocumentObserver.Source);
            _embeddedSettingsProvider.DataChanged += EmbeddedSettingsProvider_DataChanged;
        }
    }

    private void EmbeddedEltadorViewsProvider_DataChanged(object sender, StoredDataObjectsModificationsEventArgs e) =>
        RaiseEltadorViewsDataChanged();

    private void EmbeddedSettingsProvider_DataChanged(object sender, StoredDataObjectsModificationsEventArgs e) =>
        RaiseEltadorViewsDataChanged();

    /// <summary>
    /// Cleanup and rename handling both take the single-entry _updateViewsDataLock, so they never
    /// run at the same time.
    /// </summary>
    private readonly SemaphoreSlim _updateViewsDataLock = new(1, 1);
    private readonly SemaphoreSlim _updateViewReferenceNameLock = new(1, 1);

    /// <summary>
    /// Tidies the stored view entries against the document. It rewrites entries whose stored preset
    /// name no longer matches the provider's preset name, deletes entries that point to a missing
    /// view or hold nothing, and clears favorite states that are no longer set.
    /// </summary>
    protected virtual async Task UpdateViewsDataAsync()
    {
        // SemaphoreSlim : There is no async version of Monitor.TryEnter, so we need to use a waiting lock
        bool lockTaken = false;

        try
        {
            // lockTaken is set only after the wait succeeds, so the finally block releases the
            // semaphore only when this call actually holds it.
            await _updateViewsDataLock.WaitAsync();
            lockTaken = true;

            ICadDocument rendererDocument = _rendererDocumentObserver.Source;

            if (IsEditingOperationInProgress || rendererDocument.IsClosed || !rendererDocument.IsAccessible)
            {
                //Don't delete data if the editing operation is in progress, the document is closed or inaccessible,
                //because the embedded data provider may not be consistent with the state we are the data in now.
                return;
            }

            // With no stored entries there is nothing to validate, so the document's views are not
            // fetched at all.
            if (!_embeddedEltadorViewsProvider.AllMetadata.Any())
            {
                return;
            }

            ICadView[] allViewsInRendererDocument = await rendererDocument.GetViewsAsync();
            Dictionary<Guid, EmbeddedData<EltadorViewData>> updatedViewsData = [];
            Dictionary<Guid, EltadorViewDataValidationStates> deletionCandidates = [];
            // Records each non-valid entry as a deletion candidate keyed by its view reference Id;
            // TryAdd keeps the first state seen for a duplicate key.
            Func<EltadorViewData, EltadorViewDataValidationStates> addCandidateIfInvalid = eltadorViewData =>
            {
                EltadorViewDataValidationStates validationState = ValidateDataForView(
                    eltadorViewData,
                    allViewsInRendererDocument);

                if (validationState != EltadorViewDataValidationStates.Valid)
                {
                    deletionCandidates.TryAdd(eltadorViewData.ViewReference.Id, validationState);
                }

                return validationState;

            };

            // Validation and renaming both depend on the settings provider, so with no settings
            // provider no entry is checked and no candidates or updates are collected.
            if (_embeddedSettingsProvider is not null)
            {
                foreach (EmbeddedMetadata embeddedMetadata in _embeddedEltadorViewsProvider.AllMetadata)
                {
                    if (_embeddedEltadorViewsProvider.TryGetPayload(embeddedMetadata.Id, out EmbeddedData<EltadorViewData> eltadorViewData))
                    {
                        EltadorViewDataValidationStates validationState = addCandidateIfInvalid(eltadorViewData.Payload);

                        // Entries whose favorite state will be cleared still get their preset name
                        // refreshed, because they are kept rather than deleted.
                        if (validationState is EltadorViewDataValidationStates.Valid or EltadorViewDataValidationStates.InvalidFavoriteState)
                        {
                            PresetSettingsSource visualSettings = eltadorViewData.Payload.VisualSettings;

                            if (visualSettings is not null && _embeddedSettingsProvider.TryGetSettingsData(visualSettings.Identifier, out SettingsData settings) && settings is not null)
                            {
                                // Example: an entry stored with name "A" whose preset the provider
                                // now names "B" gets a rebuilt entry with a new
                                // PresetSettingsSource carrying "B"; every other field is copied
                                // unchanged.
                                if (visualSettings.Name != _embeddedSettingsProvider.PresetName(visualSettings.Identifier))
                                {
                                    updatedViewsData.Add(embeddedMetadata.Id, new EmbeddedData<EltadorViewData>(embeddedMetadata.Name,
                                        new EltadorViewData
                                        {
                                            ViewReference = eltadorViewData.Payload.ViewReference,
                                            VisualSettings = new PresetSettingsSource(visualSettings.Identifier, _embeddedSettingsProvider.PresetName(visualSettings.Identifier)),
                                            FavoriteState = eltadorViewData.Payload.FavoriteState,
                                            LightPresetData = eltadorViewData.Payload.LightPresetData,
                                            SunPosition = eltadorViewData.Payload.SunPosition
                                        }));
                                }
                            }
                        }
                    }
                }
            }

            // Name refreshes are written before any deletion, and each write failure is logged
            // without stopping the remaining writes.
            foreach (KeyValuePair<Guid, EmbeddedData<EltadorViewData>> updatedViewData in updatedViewsData)
            {
                try
                {
                    await _embeddedEltadorViewsProvider.SetAsync(updatedViewData.Key, updatedViewData.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }
            }

            if (deletionCandidates.Count > 0)
            {
                foreach (KeyValuePair<Guid, EltadorViewDataValidationStates> candidate in deletionCandidates)
                {
                    try
                    {
                        Guid embeddedDataId = candidate.Key;

                        // Invalid entries are deleted; entries with only a stale favorite state
                        // keep their other data with FavoriteState set to null; broken
                        // visual-settings links are left as they are.
                        switch (candidate.Value)
                        {
                            case EltadorViewDataValidationStates.Invalid:
                                await _embeddedEltadorViewsProvider.DeleteAsync(embeddedDataId);
                                break;
                            case EltadorViewDataValidationStates.InvalidFavoriteState:
                                if (_embeddedEltadorViewsProvider.TryGetPayload(embeddedDataId, out EmbeddedData<EltadorViewData> cachedViewData))
                                {
                                    cachedViewData.Payload.FavoriteState = null;

                                    await _embeddedEltadorViewsProvider.SetAsync(embeddedDataId, cachedViewData);
                                }

                                break;
                            case EltadorViewDataValidationStates.InvalidVisualSettings:
                                // It shouldn't be possible to delete the visual settings that an eltador data has - but just to be safe observe this case
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e);
                    }

                }
            }
        }
        finally
        {
            if (lockTaken)
            {
                _updateViewsDataLock.Release();
            }
        }

        // Checks run in a fixed order, and the first match decides the state. Example:
        // FavoriteState null, VisualSettings null, SunPosition set passes the second check. A null
        // FavoriteState counts as favorite and null settings count as existing, so the result is
        // Valid.
        EltadorViewDataValidationStates ValidateDataForView(EltadorViewData eltadorViewData, ICadView[] allViewsInDocument)
        {
            if (!allViewsInDocument.Any(x => x.Name == eltadorViewData.ViewReference.Name))
            {
                // The respective view wasn't found 
                return EltadorViewDataValidationStates.Invalid;
            }

            if (eltadorViewData.FavoriteState is null && eltadorViewData.VisualSettings is null && eltadorViewData.SunPosition is null)
            {
                // Doesn't have a favorite state, nor custom settings, nor a sun position - pointless item to keep
                return EltadorViewDataValidationStates.Invalid;
            }

            bool isFavorite = eltadorViewData.FavoriteState is null || eltadorViewData.FavoriteState.IsFavorite;
            bool referencesExistingSettings = eltadorViewData.VisualSettings is null ||
                                              _embeddedSettingsProvider.AllMetadata.Any(p => p.Id == eltadorViewData.VisualSettings.Identifier);

            // Example: IsFavorite false and a settings Id absent from the settings metadata gives
            // Invalid. IsFavorite false with an existing preset gives InvalidFavoriteState
            // instead, so only the flag is dropped.
            if (!isFavorite && !referencesExistingSettings)
            {
                // Everything is off
                return EltadorViewDataValidationStates.Invalid;
            }

            if (!isFavorite)
            {
                return EltadorViewDataValidationStates.InvalidFavoriteState;
            }

            if (!referencesExistingSettings)
            {
                return EltadorViewDataValidationStates.InvalidVisualSettings;
            }

            return EltadorViewDataValidationStates.Valid;
        }
    }

    /// <summary>
    /// Creates the entry for viewName if needed and overwrites all four stored fields, so a null
    /// argument clears that field rather than keeping the old value.
    /// </summary>
    public async Task SaveViewDataAsync(
        ICadDocument document,
        string viewName,
        PresetSettingsSource settings,
        LightPresetReference lightPreset,
        bool isFavorite,
        ViewSunPosition sunPosition)
    {
        // If the settings are in the active preset, save the current settings
        if (_visualSettingsManager.ActivePreset.Id == settings?.Identifier)
        {
            // When the linked preset is the active one, the current visual settings are saved into
            // it first, so the link points at up-to-date preset content.
            await _visualSettingsManager.SaveVisualSettingsIntoActivePresetAsync();
        }

        (Guid Id, EmbeddedData<EltadorViewData> Data) = _embeddedEltadorViewsProvider.GetOrCreateEmbeddedData(viewName);

        // A non-favorite is stored as a null FavoriteState, not as IsFavorite false. A null state
        // counts as favorite during validation, so this keeps the entry from being judged a stale
        // favorite.
        Data.Payload.FavoriteState = isFavorite
            ? new FavoriteState { IsFavorite = true }
            : null;

        Data.Payload.VisualSettings = settings;
        Data.Payload.SunPosition = sunPosition;
        Data.Payload.LightPresetData = LightPresetSource.FromReference(lightPreset);

        await _embeddedEltadorViewsProvider.SetAsync(Id, Data);

        RaiseEltadorViewsDataChanged();
    }

    /// <summary>
    /// Writes the properties straight to the CAD view and raises the change event only if at least
    /// one property reports Success; the full per-property result array is returned either way.
    /// </summary>
    public async Task<(ViewProperty property, ViewPropertySetResult result)[]> SetViewPropertiesAsync(
        ICadView view,
        ViewProperties viewProperties)
    {
        (ViewProperty property, ViewPropertySetResult result)[] result = await view.SetAsync(viewProperties);

        if (result.Any(r => r.result == ViewPropertySetResult.Success))
        {
            RaiseEltadorViewsDataChanged();
        }

        return result;
    }

    /// <summary>
    /// A missing name returns quietly with no event. If several entries share the name, Single
    /// throws and nothing is deleted.
    /// </summary>
    public async Task RemoveViewDataAsync(ICadDocument document, string viewName)
    {
        if (!_embeddedEltadorViewsProvider.ContainsName(viewName))
        {
            return;
        }

        Guid id = _embeddedEltadorViewsProvider.AllMetadata
            .Single(x => x.Name == viewName)
            .Id;

        await _embeddedEltadorViewsProvider.DeleteAsync(id);

        RaiseEltadorViewsDataChanged();
    }

    private void RaiseEltadorViewsDataChanged() =>
        EltadorViewsDataChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Builds a provider for the view's own document rather than using the cached one, so views
    /// from any document can be queried. A null provider, a missing entry or any exception all give
    /// false.
    /// </summary>
    public bool IsFavoriteView(ICadView view)
    {
        try
        {
            if (_embeddedEltadorViewsProviderFactory
                    .CreateForDocument(view.Document)?
                    .TryGetViewData(view.Name, out EltadorViewData eltadorViewData) == true)
            {
                return eltadorViewData.FavoriteState?.IsFavorite == true;
            }
        }
        catch
        {
            // ignored
        }

        return false;
    }

    /// <summary>
    /// Unlike IsFavoriteView, this reads the cached provider for the renderer's active document.
    /// When no provider exists, the resulting exception is caught and the answer is false.
    /// </summary>
    public bool IsLinkedToSettings(ICadView view)
    {
        try
        {
            if (!_embeddedEltadorViewsProvider.ContainsName(view.Name))
            {
                return false;
            }

            return _embeddedEltadorViewsProvider.TryGetViewData(view.Name, out EltadorViewData eltadorViewData) &&
                   eltadorViewData.VisualSettings is not null;
        }
        catch
        {
            // ignored
        }

        return false;
    }

    public bool HasExplicitSunPosition(ICadView view) => TryGetSunPosition(view, out _);

    /// <summary>
    /// The preset link is read from the view's document, but the settings are looked up in the
    /// cached settings provider of the active document; a null settings result counts as failure.
    /// </summary>
    public bool TryGetLinkedSettings(ICadView view, [NotNullWhen(true)] out SettingsData settings)
    {
        if (TryGetLinkedSettingsPresetSource(view, out PresetSettingsSource presetSource))
        {
            return _embeddedSettingsProvider.TryGetSettingsData(presetSource.Identifier, out settings) &&
                   settings is not null;
        }

        settings = null;
        return false;
    }

    /// <summary>
    /// Succeeds only if the linked preset Id still appears in the settings metadata and the stored
    /// name is non-empty. The name returned is the one stored with the view, not the current
    /// metadata name.
    /// </summary>
    public bool TryGetLinkedSettingsName(ICadView view, [NotNullWhen(true)] out string settingsName)
    {
        if (TryGetLinkedSettingsPresetSource(view, out var presetSettingsSource))
        {
            if (_embeddedSettingsProvider.AllMetadata.FirstOrDefault(p => p.Id == presetSettingsSource.Identifier) is not null && !string.IsNullOrEmpty(presetSettingsSource.Name))
            {
                settingsName = presetSettingsSource.Name;
                return true;
            }
        }

        settingsName = null;
        return false;
    }

    /// <summary>
    /// The type pattern also rejects a null VisualSettings, so true always comes with a non-null
    /// source.
    /// </summary>
    public bool TryGetLinkedSettingsPresetSource(ICadView view, out PresetSettingsSource linkedPresetSettingsSource)
    {
        try
        {
            if (_embeddedEltadorViewsProviderFactory
                    .CreateForDocument(view.Document)?
                    .TryGetViewData(view.Name, out EltadorViewData eltadorViewData) == true)
            {
                if (eltadorViewData.VisualSettings is PresetSettingsSource presetSettings)
                {
                    linkedPresetSettingsSource = presetSettings;
                    return true;
                }
            }
        }
        catch
        {
            // ignored
        }

        linkedPresetSettingsSource = null;
        return false;
    }

    /// <summary>
    /// Reports whether the stored preset name differs from the metadata name for the same Id.
    /// updatedName carries the metadata name even when the names match and false is returned; it is
    /// null only when the preset is gone.
    /// </summary>
    private bool TryUpdateScenePresetNameIfOutdated(PresetSettingsSource presetSettings, out string updatedName)
    {
        EmbeddedMetadata embeddedMetadata = _embeddedSettingsProvider.AllMetadata
            .FirstOrDefault(p => p.Id == presetSettings.Identifier);

        if (embeddedMetadata is not null)
        {
            // The preset exists. Maybe the name has changed
            updatedName = embeddedMetadata.Name;
            return updatedName != presetSettings.Name;
        }

        updatedName = null;
        return false;
    }

    /// <summary>
    /// The stored light preset Id is resolved against the runtime presets, and the reference takes
    /// the runtime name. A stored link to a preset no longer present yields false.
    /// </summary>
    public bool TryGetLinkedLightPreset(ICadView view, [NotNullWhen(true)] out LightPresetReference lightData)
    {
        if (TryGetLinkedLightPresetSource(view, out LightPresetSource lightPresetMetadata))
        {
            LightPresetMetadata lightPreset = _lightManagement.Presets.FirstOrDefault(p => p.Id == lightPresetMetadata.Id);
            
            lightData = lightPreset is not null
                ? new LightPresetReference(lightPreset.Id, lightPreset.Name)
                : null;

            return lightData is not null;
        }

        lightData = null;
        return false;
    }

    /// <summary>
    /// Reads the entry from a provider built for the view's own document; a missing entry, a null
    /// LightPresetData or any exception gives false with a null result.
    /// </summary>
    public bool TryGetLinkedLightPresetSource(ICadView view, out LightPresetSource linkedLightPreset)
    {
        try
        {
            if (_embeddedEltadorViewsProviderFactory
                    .CreateForDocument(view.Document)?
                    .TryGetViewData(view.Name, out EltadorViewData eltadorViewData) == true)
            {
                if (eltadorViewData.LightPresetData is LightPresetSource lightPreset)
                {
                    linkedLightPreset = lightPreset;

                    return true;
                }
            }
        }
        catch
        {
            // ignored
        }

        linkedLightPreset = null;
        return false;
    }

    /// <summary>
    /// Same resolution as TryGetLinkedLightPreset, but it returns null instead of a flag when there
    /// is no link or the runtime preset is gone.
    /// </summary>
    public LightPresetReference GetLinkedLightPreset(ICadView view)
    {
        if (TryGetLinkedLightPresetSource(view, out LightPresetSource preset))
        {
            var runtimeLightPreset = _lightManagement.Presets.FirstOrDefault(w => w.Id == preset.Id);

            return runtimeLightPreset is not null
                ? new LightPresetReference(runtimeLightPreset.Id, runtimeLightPreset.Name)
                : null;
        }

        return null;
    }

    /// <summary>
    /// Any exception while reading is swallowed, so callers such as HasExplicitSunPosition see only
    /// true or false.
    /// </summary>
    public bool TryGetSunPosition(ICadView view, out ViewSunPosition sunPosition)
    {
        try
        {
            if (_embeddedEltadorViewsProviderFactory
                    .CreateForDocument(view.Document)?
                    .TryGetViewData(view.Name, out EltadorViewData eltadorViewData) == true)
            {
                if (eltadorViewData.SunPosition is ViewSunPosition loadedSun)
                {
                    sunPosition = loadedSun;
                    return true;
                }
            }
        }
        catch
        {
            // ignored
        }

        sunPosition = null;
        return false;
    }

    /// <summary>
    /// The stored Id and name are wrapped in a reference that is returned only if the visual
    /// settings manager confirms the view's document contains that preset.
    /// </summary>
    public PresetReference? GetLinkedPreset(ICadView view)
    {
        if (TryGetLinkedSettingsPresetSource(view, out var linkedSettings))
        {
            var presetRef = new PresetReference(linkedSettings.Identifier, linkedSettings.Name);

            return _visualSettingsManager.DocumentContainsPresent(view.Document, presetRef)
                ? presetRef
                : null;
        }

        return null;
    }

    /// <summary>
    /// Follows a CAD view rename by moving the matching stored entry to the new name. WaitAsync is
    /// awaited before the try, so the finally block releases only a lock this call holds.
    /// </summary>
    private async Task UpdateViewReferenceNameAsync(ViewChangedEventArgs e)
    {
        await _updateViewsDataLock.WaitAsync();

        try
        {
            if (IsEditingOperationInProgress)
            {
                return;
            }

            ICadView view = e.View;
            ICadDocument document = view.Document;

            if (document.IsClosed || !document.IsAccessible)
            {
                return;
            }

            if (!_embeddedEltadorViewsProvider.AllMetadata.Any())
            {
                // There is nothing do to at this point. But events about the renaming of a CAD view are fired anyway - we have to
                // ignore them!
                return;
            }

            // Entries are matched by the old view name. The first match is renamed inside its
            // payload, stored under the new name with the same Id, announced, and the loop ends,
            // so later entries with that name stay unchanged.
            foreach (EmbeddedMetadata embeddedMetadata in _embeddedEltadorViewsProvider.AllMetadata)
            {
                if (_embeddedEltadorViewsProvider.TryGetPayload(
                        embeddedMetadata.Id,
                        out EmbeddedData<EltadorViewData> eltadorViewData)
                    && eltadorViewData.Payload.ViewReference.Name == e.OldName)
                {
                    EltadorViewData data = eltadorViewData.Payload;
                    data.ViewReference.Name = view.Name;

                    EmbeddedData<EltadorViewData> newData = new(view.Name, data);

                    await _embeddedEltadorViewsProvider.SetAsync(embeddedMetadata.Id, newData);

                    EltadorViewsDataChanged?.Invoke(this, EventArgs.Empty);

                    return;
                }
            }
        }
        finally
        {
            _updateViewsDataLock.Release();
        }
    }
}
