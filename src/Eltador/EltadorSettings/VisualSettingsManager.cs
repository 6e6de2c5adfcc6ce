/*
 * Manages the visual-settings presets stored in the document shown by the renderer. Whenever the
 * renderer's active-document observer reports a change, an embedded settings provider is created
 * for that document. The active preset's data is then loaded into the user settings provider as
 * the visual group. Preset operations write through the embedded provider and track which preset
 * is active and whether visual settings were edited since the last load or save. A counter marks
 * writes in progress so the provider's own DataChanged notifications do not trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Helper;
using Eltador.Renderer;

namespace Eltador.EltadorSettings;

public class VisualSettingsManager : ObservableObject
{
    private readonly ISettingsDataProvider _userSettingsProvider;
    private readonly SettingsImporterExporter _settingsImporterExporter;
    private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
    private readonly IEmbeddedSettingsProviderFactory _settingsProviderFactory;
    private readonly SettingsData _defaultVisualSettings;
    private readonly ILogger _logger;

    /// <summary>
    /// Number of preset writes or activations in progress; while it is above zero, DataChanged
    /// events from the embedded provider are ignored.
    /// </summary>
    private int _embeddedSettingsUpdateCount;
    /// <summary>
    /// Null when no document is shown or its source is reported inaccessible; members that do not
    /// check for null require a document to be loaded.
    /// </summary>
    private IEmbeddedSettingsProvider _embeddedSettingsProvider;
    public event EventHandler<PresetSavedEventArgs> PresetSaved;

    /// <summary>
    /// Set by user edits to visual settings and cleared by preset or document loads and by saving
    /// into the active preset.
    /// </summary>
    private bool _hasUnsavedChanges;

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set => SetProperty(ref _hasUnsavedChanges, value);
    }

    private PresetReference _activePreset;

    public PresetReference ActivePreset
    {
        get => _activePreset;
        private set => SetProperty(ref _activePreset, value);
    }

    /// <summary>
    /// Built fresh from the provider's metadata on each read, so every call returns a new list.
    /// </summary>
    public IReadOnlyCollection<PresetReference> AllPresets
    {
        get
        {
            if (_embeddedSettingsProvider == null)
            {
                return new List<PresetReference>();
            }
                
            var presets = _embeddedSettingsProvider.AllMetadata.Select(m => new PresetReference(m.Id, m.Name)).ToList();

            // Make sure the active preset is present
            // BCS-7930 in certain cases we seem to load an active preset, which is not present
            if (!presets.Contains(ActivePreset))
            {
                // The active preset can be a generated one that is not stored yet (see
                // GetActivePresetSettings), so it is added to keep the list consistent with
                // ActivePreset.
                presets.Add(ActivePreset);
            }

            // Sorted by name; DeletePresetAsync and SetActivePresetByNameAsync rely on this order
            // when they pick the first match.
            return presets.OrderBy(pr => pr.Name).ToList();
        }
    }

    public VisualSettingsManager(
        ISettingsDataProvider userSettingsProvider,
        SettingsImporterExporter settingsImporterExporter,
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        IEmbeddedSettingsProviderFactory settingsProviderFactory,
        ILogger logger)
    {
        _userSettingsProvider = userSettingsProvider;
        _settingsImporterExporter = settingsImporterExporter;
        _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
        _settingsProviderFactory = settingsProviderFactory;
        _logger = logger;
        // Any property change on the observer, not just a change of Source, rebuilds the provider
        // and reloads the settings.
        _rendererActiveDocumentObserver.PropertyChanged += (sender, args) => UpdatePresets();

        // Must exist before UpdatePresets runs, since GetActivePresetSettings may return it.
        _defaultVisualSettings = new SettingsData();
        userSettingsProvider.SettingsDataChanged += OnSettingsDataChanged;
        UpdatePresets();
    }

    private void OnSettingsDataChanged(object sender, SettingsChangedEventArgs e)
    {
        switch (e.ChangeType)
        {
            case SettingsChangeType.User:
                // Only user changes that touch at least one visual setting mark the preset as
                // modified; changes to other groups are ignored.
                if (e.ChangedSettings.Any(SettingsGroups.Visual.Contains))
                {
                    HasUnsavedChanges = true;
                }

                break;
            case SettingsChangeType.PresetLoad:
            case SettingsChangeType.DocumentLoad:
                HasUnsavedChanges = false;
                break;
            case SettingsChangeType.Automated:
                break;
            default:
                throw new NotImplementedException();
        }
    }

    private void UpdatePresets()
    {
        // A source whose accessibility is not reported as false counts as usable; otherwise the
        // provider is dropped and GetActivePresetSettings returns the defaults.
        _embeddedSettingsProvider =
            _rendererActiveDocumentObserver.Source != null && _rendererActiveDocumentObserver.IsSourceAccessible != false
                ? _settingsProviderFactory.CreateForDocument(_rendererActiveDocumentObserver.Source)
                : null;

        if (_embeddedSettingsProvider != null)
        {
            _embeddedSettingsProvider.DataChanged += (_, _) =>
            {
                // Atomic read of the counter; zero means the change came from outside this
                // manager, so the active preset is reloaded as a preset load.
                if (Interlocked.CompareExchange(ref _embeddedSettingsUpdateCount, 0, 0) == 0)
                {
                    _userSettingsProvider.LoadSettings(SettingsChangeType.PresetLoad, GetActivePresetSettings(), SettingsGroups.Visual);
                    RaisePropertyChanged(nameof(AllPresets));
                }
            };
        }

        // DocumentLoad is one of the change types for which OnSettingsDataChanged clears
        // HasUnsavedChanges.
        _userSettingsProvider.LoadSettings(SettingsChangeType.DocumentLoad, GetActivePresetSettings(), SettingsGroups.Visual);
        RaisePropertyChanged(nameof(AllPresets));
    }

    public async Task CreatePresetAsync(string name)
    {
        await CreatePresetAsync(name, _defaultVisualSettings);
    }

    public async Task CreatePresetAsync(string name, SettingsData settingsData)
    {
        // Pending edits are stored into the current preset before switching to the new one; with
        // no active preset this is skipped, since saving would throw.
        if (ActivePreset != default(PresetReference))
        {
            await SaveVisualSettingsIntoActivePresetAsync();
        }

        // A fresh id plus a name made unique against the current presets, so the same name can be
        // requested twice.
        var preset = new PresetReference(Guid.NewGuid(), GetNextValidPresetName(name));

        await WriteNewPresetAsync(settingsData, preset);
        // The data is loaded only after it is written and activated, so the settings in effect
        // match the stored new preset.
        _userSettingsProvider.LoadSettings(SettingsChangeType.PresetLoad, settingsData, SettingsGroups.Visual);
        ActivePreset = preset;
    }

    public async Task RenamePresetAsync(Guid presetId, string newName)
    {
        // Saves the active preset first when it is the one being renamed, and throws
        // KeyNotFoundException for an unknown id.
        await EnsureLatestPresetChangesAreSavedAsync(presetId);

        try
        {
            await _embeddedSettingsProvider.RenameAsync(presetId, newName);
        }
        catch (Exception e)
        {
            throw new PresetWriteException(new PresetReference(presetId, newName), _embeddedSettingsProvider.Document, e);
        }

        // update local copy of active preset
        if (ActivePreset.Id == presetId)
        {
            // The backing field is changed directly rather than through the private setter, so the
            // notification is raised by hand.
            _activePreset.Name = newName;
            RaisePropertyChanged(nameof(ActivePreset));
        }

        RaisePropertyChanged(nameof(AllPresets));
    }

    public async Task<PresetReference> DuplicatePresetAsync(Guid presetId)
    {
        await EnsureLatestPresetChangesAreSavedAsync(presetId);

        // Returns a default PresetReference when the source preset has no readable data.
        if (!_embeddedSettingsProvider.TryGetSettingsData(presetId, out var presetSettings))
        {
            return default;
        }

        // The new name is the source name plus a space and the localized duplicate suffix, then
        // made unique; the copy is written but not activated.
        var preset = new PresetReference(Guid.NewGuid(),
            GetNextValidPresetName(_embeddedSettingsProvider.PresetName(presetId) +
                                   " " + Eltador.Localization.VisualSettings.Preset_Duplicate_NameSuffix));

        await WritePresetAsync(presetSettings, preset);
        RaisePropertyChanged(nameof(AllPresets));
        return preset;
    }

    public async Task SavePresetToFileAsync(Guid presetId, string filename)
    {
        await EnsureLatestPresetChangesAreSavedAsync(presetId);

        // If the preset data cannot be read, nothing is exported and no error is raised.
        if (_embeddedSettingsProvider.TryGetSettingsData(presetId, out var presetSettings))
            _settingsImporterExporter.Export(filename, presetSettings);
    }

    public async Task ResetPresetToDefaultAsync(Guid id)
    {
        await EnsureLatestPresetChangesAreSavedAsync(id);

        var presetName = _embeddedSettingsProvider.PresetName(id);
        await WritePresetAsync(_defaultVisualSettings, new PresetReference(id, presetName));

        // OnSettingsDataChanged ignores the Automated change type, so reloading the defaults
        // leaves HasUnsavedChanges as it was.
        if (ActivePreset.Id == id)
            _userSettingsProvider.LoadSettings(SettingsChangeType.Automated, _defaultVisualSettings, SettingsGroups.Visual);
    }

    public bool DocumentContainsPresent(ICadDocument document, PresetReference preset)
    {
        // Builds a separate provider for the given document, independent of the one held for the
        // active document.
        var provider = _settingsProviderFactory.CreateForDocument(document);
        return provider.AllMetadata.Any(m => m.Id == preset.Id);
    }

    /// <summary>
    /// Only the active preset is flushed before use; other presets are read straight from storage
    /// and only need to exist.
    /// </summary>
    private async Task EnsureLatestPresetChangesAreSavedAsync(Guid presetId)
    {
        // If the preset to save is the currently active one
        if (presetId == ActivePreset.Id)
        {
            // Save the preset to ensure all changes are included.
            await SaveVisualSettingsIntoActivePresetAsync();
        }
        else if (!_embeddedSettingsProvider.ContainsId(presetId))
        {
            throw new KeyNotFoundException(
                "Invalid preset ID. No data has been stored for this preset ID.");
        }
    }

    public async Task DeletePresetAsync(Guid id)
    {

        if (ActivePreset.Id == id)
        {
            // Switches to the first other preset in name order before deleting; if there is no
            // other preset, First throws InvalidOperationException and nothing is deleted.
            var validPresetId = AllPresets.First(p => p.Id != id).Id;
            await SetActivePresetAsync(validPresetId);
        }

        try
        {
            await _embeddedSettingsProvider.DeleteAsync(id);
        }
        catch (Exception e)
        {
            throw new PresetWriteException(
                AllPresets.First(p => p.Id == id),
                _embeddedSettingsProvider.Document, e);
        }

        RaisePropertyChanged(nameof(AllPresets));
    }

    public async Task SetActivePresetByNameAsync(string presetName)
    {
        // Check if the preset is already active, ignore request
        if (ActivePreset.Name == presetName || _embeddedSettingsProvider == null)
        {
            return;
        }

        // Check if a preset with this name exists, throw Exception
        if (!_embeddedSettingsProvider.ContainsName(presetName))
        {
            throw new KeyNotFoundException("Invalid preset name.");
        }

        // To avoid unlikely, but possible duplication, the reference is being used.
        var duplicates = AllPresets.Where(x => x.Name == presetName);
        // Names are compared with ==, so matching here is case-sensitive; duplicates are only
        // logged, and the first one in AllPresets' name order wins.
        if (duplicates.Count() > 1)
        {
            _logger.LogWarning($"Duplicate preset name detected: {presetName}");
        }

        var referenceId = duplicates.FirstOrDefault().Id;
        await SetActivePresetAsync(referenceId);
    }

    public async Task SetActivePresetAsync(Guid? id)
    {
        if (id is null)
        {
            throw new ArgumentNullException(nameof(id));
        }

        // The settings should not be reloaded if the activePreset is already active
        if (id == ActivePreset.Id)
        {
            return;
        }

        if (!_embeddedSettingsProvider.ContainsId(id.Value))
        {
            throw new KeyNotFoundException("Invalid preset ID");
        }

        // Edited settings are written back before switching; an unmodified active preset is left
        // untouched.
        if (HasUnsavedChanges)
        {
            await SaveVisualSettingsIntoActivePresetAsync();
        }

        await ActivatePresetAsync(AllPresets.Single(p => p.Id == id));
        // Re-reads the active preset id from the provider and loads its data as a preset load,
        // which OnSettingsDataChanged treats as clearing HasUnsavedChanges.
        LoadActivePresetSettings();
    }

    public void LoadActivePresetSettings()
    {
        var settingsData = GetActivePresetSettings();
        LoadPresetSettings(settingsData);
    }

    public void LoadPresetSettings(Guid id)
    {
        if (TryGetPresetSettingsById(id, out var settingsData))
        {
            LoadPresetSettings(settingsData);
        }
    }

    public void LoadPresetSettings(SettingsData settingsData)
    {
        _userSettingsProvider.LoadSettings(SettingsChangeType.PresetLoad, settingsData, SettingsGroups.Visual);
    }

    public async Task SaveVisualSettingsIntoActivePresetAsync()
    {
        var preset = ActivePreset;
        if (preset == default)
        {
            throw new InvalidOperationException("No active preset to save to.");
        }
        // Only the visual group of the current settings is stored in the preset.
        var settingsToStore = _userSettingsProvider.CurrentSettingsData.GetSettingsProjection(SettingsGroups.Visual).SettingsData;
        // A generated active preset that was never stored is written and activated as a new preset
        // instead of being overwritten.
        if (_embeddedSettingsProvider.ContainsId(preset.Id))
            await WritePresetAsync(settingsToStore, preset);
        else
            await WriteNewPresetAsync(settingsToStore, preset);
        HasUnsavedChanges = false;
        PresetSaved?.Invoke(this, new PresetSavedEventArgs(preset));
    }

    private async Task WritePresetAsync(SettingsData settings, PresetReference preset)
    {
        try
        {
            // Incremented before the write so the DataChanged event it causes is ignored; the
            // finally block undoes it even when the write fails.
            Interlocked.Increment(ref _embeddedSettingsUpdateCount);
            await _embeddedSettingsProvider.SetAsync(preset.Id, new EmbeddedData<SettingsData>(preset.Name, settings));
        }
        catch (Exception e)
        {
            throw new PresetWriteException(preset, _embeddedSettingsProvider.Document, e);
        }
        finally
        {
            Interlocked.Decrement(ref _embeddedSettingsUpdateCount);
        }
    }

    private async Task WriteNewPresetAsync(SettingsData settings, PresetReference preset)
    {
        try
        {
            // Any failure, including a PresetWriteException from the inner calls, is wrapped in
            // another PresetWriteException for this preset.
            await WritePresetAsync(settings, preset);
            await ActivatePresetAsync(preset);
            RaisePropertyChanged(nameof(AllPresets));
        }
        catch (Exception e)
        {
            throw new PresetWriteException(preset, _embeddedSettingsProvider.Document, e);
        }
    }

    private async Task ActivatePresetAsync(PresetReference preset)
    {
        try
        {
            Interlocked.Increment(ref _embeddedSettingsUpdateCount);
            await _embeddedSettingsProvider.SetActivePresetIdAsync(preset.Id);
        }
        catch (Exception e)
        {
            throw new PresetWriteException(preset, _embeddedSettingsProvider.Document, e);
        }
        finally
        {
            Interlocked.Decrement(ref _embeddedSettingsUpdateCount);
        }
    }

    /// <summary>
    /// Besides returning the data, this updates ActivePreset. With no provider it returns the
    /// defaults. A missing or unreadable active id falls back to the first stored preset by name,
    /// and no stored presets yields a generated preset and its settings. Example: the active id is
    /// empty and presets "Beta" and "Alpha" are stored, so Alpha's id is used.
    /// </summary>
    public SettingsData GetActivePresetSettings()
    {
        if (_embeddedSettingsProvider == null)
        {
            // Return the default Settings if the settings are not available
            return _defaultVisualSettings;
        }
        var activePresetId = _embeddedSettingsProvider.ActivePresetId;

        if (activePresetId == Guid.Empty || !_embeddedSettingsProvider.TryGetSettingsData(activePresetId, out var settingsData))
        {
            // guard against cases where active preset is not stored
            activePresetId = _embeddedSettingsProvider.AllMetadata.OrderBy(x => x.Name).Select(x => x.Id).FirstOrDefault();
        }

        if (activePresetId == Guid.Empty)
        {
            // The generated preset is not stored; it is written the first time settings are saved
            // into the active preset.
            ActivePreset = GenerateDefaultPreset();
            return GenerateDefaultSettingsData();
        }

        if (_embeddedSettingsProvider.TryGetSettingsData(activePresetId, out var activeSettings))
        {
            ActivePreset = new PresetReference(activePresetId, _embeddedSettingsProvider.PresetName(activePresetId));
            return activeSettings;
        }

        // Reached when the fallback id's data also cannot be read; the defaults are returned and
        // ActivePreset is left unchanged.
        _logger.LogError($"Could not load visual preset {activePresetId} from document.");
        return _defaultVisualSettings;
    }

    public bool TryGetPresetSettingsById(Guid id, out SettingsData presetSettings)
    {
        presetSettings = null;
        return _embeddedSettingsProvider?.TryGetSettingsData(id, out presetSettings) == true;
    }

    private PresetReference GenerateDefaultPreset()
    {
        var existingNames = new HashSet<string>(
            _embeddedSettingsProvider.AllMetadata.Select(m => m.Name),
            StringComparer.InvariantCultureIgnoreCase);
        var preset = new PresetReference(
            Guid.NewGuid(),
            NameHelper.GetNextValidIndexName(existingNames, Eltador.Localization.VisualSettings.Preset_Autogenerated_Name, " "));

        return preset;
    }

    private SettingsData GenerateDefaultSettingsData()
    {
        // Prefers the visual settings from the user profile; the built-in defaults are used only
        // when that projection owns no values.
        var projection = SettingsProjector.CreateProjection(_userSettingsProvider.RetrieveUserProfileSettings(), SettingsGroups.Visual);

        return projection.OwnedValues.Any()
            ? projection.SettingsData
            : _defaultVisualSettings;
    }

    public string GetNextValidPresetName(string name)
    {
        // Names are compared ignoring case, and the active preset counts as existing even when
        // unstored, because AllPresets includes it.
        var existingNames = new HashSet<string>(AllPresets.Select(m => m.Name), StringComparer.InvariantCultureIgnoreCase);

        return NameHelper.GetNextValidIndexName(existingNames, name, " ");
    }
}
