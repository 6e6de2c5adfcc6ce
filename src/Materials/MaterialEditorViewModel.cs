/*
 * Edits one material at a time by passing loads and saves to a fixed set of constituent view
 * models, each of which reads its part from a loaded Material and writes its part into a newly
 * built one. Selection and entry-change events start a load, and a load first saves pending edits
 * of the previous material before it reads the new one with textures. Edits go back either as a
 * live update, which also overrides the material in an active rendering session, or as a
 * persistent save. Import, export, load, save and live update all run while holding one
 * single-slot semaphore, so they never overlap, and none of them may call another path that waits
 * on it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.Localization;
using Eltador.Materials;
using Eltador.Materials.Textures;
using Eltador.RendererApi;
using Eltador.ViewModels.Materials.ExchangeableExport;
using Eltador.ViewModels.Materials.ExchangeableImport;
using Eltador.ViewModels.Materials.Listing;
using Eltador.ViewModels.Materials.Textures;
using Eltador.ViewModels.Renderer;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

/// <summary>
/// View model for MaterialEditor.
/// </summary>
public sealed partial class MaterialEditorViewModel : MaterialEditorViewModelBase
{
    private readonly IDispatcher _dispatcher;
    private readonly ILegacyTextureMaskExtraction _textureMaskExtraction;
    private readonly IExchangeableMaterialExporter _exchangeableMaterialExporter;
    private readonly IMaterialImporter _materialImporter;
    /// <summary>
    /// Holds the nine view models that take part in every load and in building every material; the
    /// texture coordinate view model is passed to the base class only and is not in this list.
    /// </summary>
    private readonly IMaterialViewModel[] _constituentModels;
    private readonly TryGetRenderingSession _renderingSessionProvider;
    private readonly ILogger _logger;
    private readonly IMaterialEntryProvider _materialEntryProvider;
    private readonly CadMaterialConverter _cadMaterialConverter;
    /// <summary>
    /// Count 1 allows one holder at a time, and SemaphoreSlim is not reentrant, so a method already
    /// holding it must call the unlocked helpers (LoadMaterialAsync, SaveMaterialAsync) directly
    /// instead of the locking ones.
    /// </summary>
    private readonly SemaphoreSlim _updateMaterialLock = new(1, 1);
    /// <summary>
    /// The material whose data the editor currently shows and writes; null when nothing is loaded.
    /// </summary>
    private ICadMaterial? _cadMaterialInUse;
    /// <summary>
    /// Set at the start of every load, before anything can fail, so entry-change events are matched
    /// against the latest selection even when loading it failed.
    /// </summary>
    private ICadMaterial? _selectedCadMaterial;
    private bool _importingMaterial;
    private bool _exportingMaterial;

    /// <summary>
    /// Set to true by every edit through the HasUnsavedChanges setter and cleared when a save
    /// starts, so a save can tell whether edits arrived while it was writing.
    /// </summary>
    private bool _hasNewLocalChanges;

    /// <inheritdoc />
    public override bool HasUnsavedChanges
    {
        get => base.HasUnsavedChanges;

        // Every assignment also copies the value into _hasNewLocalChanges; assigning false
        // therefore clears both flags.
        protected set
        {
            _hasNewLocalChanges = value;
            base.HasUnsavedChanges = value;
        }
    }

    public MaterialEditorViewModel(IDispatcher dispatcher, IProjectSettings projectSettings,
        IMaterialEntryProvider materialEntryProvider, TryGetRenderingSession renderingSessionProvider,
        IExchangeableMaterialExporter exchangeableMaterialExporter, IMaterialImporter materialImporter,
        ProxyAlbedoMaterialViewModel albedoProperties,
        TextureCoordinateMaterialViewModel textureCoordinateProperties,
        ProxyReflectiveMaterialViewModel reflectiveProperties,
        ProxyIlluminationMaterialViewModel illuminationProperties,
        ProxyTransparencyMaterialViewModel transparencyProperties, ProxyBumpMaterialViewModel bumpProperties,
        ProxyWaterMaterialViewModel waterProperties, ProxyGrassMaterialViewModel grassProperties,
        ProxyGrassMaterialViewModel carpetProperties, ProxyTextureSlotLoader textureSlotLoader, 
        ILegacyTextureMaskExtraction textureMaskExtraction,
        IMaterialEntrySelectionHandler materialEntrySelectionHandler, CadMaterialConverter cadMaterialConverter,
        ILogger logger) : base(dispatcher, projectSettings, albedoProperties, textureCoordinateProperties,
        illuminationProperties, transparencyProperties, bumpProperties, reflectiveProperties, waterProperties,
        grassProperties, carpetProperties,
        new GlassMaterialViewModel(albedoProperties, transparencyProperties, textureSlotLoader))
    {
        _textureMaskExtraction = textureMaskExtraction;
        _exchangeableMaterialExporter = exchangeableMaterialExporter;
        _materialImporter = materialImporter;
        _logger = logger;
        _dispatcher = dispatcher;
        _materialEntryProvider = materialEntryProvider;
        _renderingSessionProvider = renderingSessionProvider;
        _cadMaterialConverter = cadMaterialConverter;

        // The GlassMaterialViewModel built in the base constructor call is taken back from
        // GlassProperties and cast, so the same instance is both a base-class property and a
        // constituent.
        _constituentModels = new IMaterialViewModel[]
        {
            albedoProperties,
            (IMaterialViewModel)GlassProperties,
            illuminationProperties,
            transparencyProperties,
            bumpProperties,
            reflectiveProperties,
            waterProperties,
            grassProperties,
            carpetProperties,
        };

        // Each subscription is built by WeakEventHandler.Build with a callback that unsubscribes
        // the built handler from its source.
        materialEntrySelectionHandler.EntrySelected += WeakEventHandler.Build<EntrySelectedEventArgs>(
            OnEntrySelected,
            this,
            h => materialEntrySelectionHandler.EntrySelected -= h);

        materialEntryProvider.MaterialEntriesChanged += WeakEventHandler.Build<MaterialEntryChangeEventArgs>(
            OnMaterialEntriesChanged,
            this,
            h => materialEntryProvider.MaterialEntriesChanged -= h);

        materialEntryProvider.MaterialEntryCollectionChanged += WeakEventHandler.Build<EventArgs>(
            OnMaterialEntryCollectionChanged,
            this,
            h => materialEntryProvider.MaterialEntryCollectionChanged -= h);

        // The editor starts with editing disabled and the no-selection help text shown until a
        // material is loaded.
        ResetMaterialEditingState();

        DisplayDeveloperOptions = false;
        // Assigned last so that changes made while setting up do not count as unsaved edits;
        // through the override it also clears _hasNewLocalChanges.
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// Indicator whether a material is currently being imported.
    /// </summary>
    public bool ImportingMaterial
    {
        get => _importingMaterial;
        // SetProperty raises a change notification; ShouldTriggerUpdate excludes this flag and the
        // export flag.
        private set => SetProperty(ref _importingMaterial, value);
    }

    /// <summary>
    /// Indicator whether a material is currently being exported.
    /// </summary>
    public bool ExportingMaterial
    {
        get => _exportingMaterial;
        private set => SetProperty(ref _exportingMaterial, value);
    }

    /// <inheritdoc />
    public override IDisposable CreateLoadingScope()
    {
        // ToArray creates the scope of every constituent right away, so all of them are open
        // together with this view model's scope until the returned object is disposed.
        return new LoadingScope(this, _constituentModels.Select(m => m.CreateLoadingScope()).ToArray());
    }

    /// <summary>
    /// Checks whether the name is a valid name according to Eltador's requirements and constraints.
    /// </summary>
    /// <param name="materialName">The name which should be checked.</param>
    /// <returns>
    /// <see cref="MaterialNameValidationResult.Valid"/> if the name is accepted,
    /// or some other result if the name should/must be changed before used for import.
    /// </returns>
    public async Task<MaterialNameValidationResult> ValidateMaterialNameAsync(string materialName)
    {
        // Only passes the name to the importer; the update lock is not taken.
        return await _materialImporter.ValidateMaterialNameAsync(materialName);
    }

    /// <summary>
    /// Sanitizes materialName to a legal name. Removes illegal characters and changes name to avoid collision for existing names.
    /// </summary>
    /// <param name="materialName">Name to be sanitized.</param>
    /// <returns>Sanitized name.</returns>
    public Task<string> SanitizeMaterialNameAsync(string materialName)
    {
        return _materialImporter.SanitizeNameAsync(materialName);
    }

    /// <summary>
    /// Imports an exchangeable material from a specified file.
    /// </summary>
    /// <param name="importFile">The file which should be imported.</param>
    /// <param name="materialName">The name for the importing material.</param>
    /// <param name="confirmTextureOverwrite">A callback method which informs the Plugin-Code about a texture being overwritten during import.</param>
    /// <returns>Result of the import action.</returns>
    public async Task<MaterialImportResult> ImportMaterialAsync(string importFile, string materialName, Func<string, bool> confirmTextureOverwrite)
    {
        // The flag is set only after the lock is acquired, so it stays false while the call waits
        // behind another operation.
        await _updateMaterialLock.WaitAsync();

        ImportingMaterial = true;

        try
        {
            // A failed file import returns Failed without touching the material database or the
            // loaded material.
            if (!_exchangeableMaterialExporter.TryImportMaterial(importFile, confirmTextureOverwrite,
                    out var exchangeableMaterial))
            {
                return MaterialImportResult.Failed;
            }

            var materialEntryId = await _materialImporter.ImportMaterialAsync(materialName, exchangeableMaterial);
            // LoadMaterialAsync is called directly because this method already holds the lock; it
            // logs and swallows load errors, so the result still reports success when only the
            // load failed.
            await LoadMaterialAsync(materialEntryId);
            return new MaterialImportResult(materialEntryId, succeeded: true);
        }
        finally
        {
            // The finally block clears the flag and releases the lock on every path, including the
            // early Failed return and any exception from the importer.
            ImportingMaterial = false;
            _updateMaterialLock.Release();
        }
    }

    /// <summary>
    /// Imports an exchangeable materials and associated texture data
    /// into the Eltador database
    /// </summary>
    /// <param name="exchangeableMaterial">Data of the exchangeable material, including textures as sub-objects.</param>
    /// <param name="materialName">The name for the importing material.</param>
    public async Task<MaterialImportResult> ImportMaterialAsync(ExchangeableMaterial exchangeableMaterial, string materialName)
    {
        await _updateMaterialLock.WaitAsync();

        ImportingMaterial = true;

        try
        {
            // Unlike the file overload, this one has no failure result: importer exceptions
            // propagate to the caller after the finally block runs.
            var materialEntryId = await _materialImporter.ImportMaterialAsync(materialName, exchangeableMaterial);
            await LoadMaterialAsync(materialEntryId);
            return new MaterialImportResult(materialEntryId, succeeded: true);
        }
        finally
        {
            ImportingMaterial = false;
            _updateMaterialLock.Release();
        }
    }

    /// <summary>
    /// Exports a material to a specified file.
    /// </summary>
    /// <param name="exportFile">The file to export the current material to.</param>
    public async Task ExportMaterialAsync(string exportFile)
    {
        await _updateMaterialLock.WaitAsync();

        ExportingMaterial = true;

        try
        {
            // Pending edits are saved first so the export reads the material as the user sees it;
            // a save error is rethrown and aborts the export.
            if (HasUnsavedChanges)
            {
                await SaveMaterialAsync();
            }

            // Null when no material is loaded, in which case nothing is written and the method
            // returns normally.
            var exportedMaterial = await CreateExportedMaterialAsync();
            if (exportedMaterial is null)
            {
                return;
            }

            // The mask is extracted and implicit transformations are removed before conversion, so
            // both changes are part of what is written to the file.
            _textureMaskExtraction.ExtractMask(exportedMaterial);
            StripImplicitTransformation(exportedMaterial);

            var exchangeableMaterial =
                ExchangeableMaterialConverter.ConvertToExchangeableMaterial(exportedMaterial, MaterialName);

            // The file write runs on a thread-pool thread; the lock stays held until it has
            // finished.
            await Task.Run(() => { _exchangeableMaterialExporter.ExportMaterial(exchangeableMaterial, exportFile); });
        }
        finally
        {
            ExportingMaterial = false;
            _updateMaterialLock.Release();
        }
    }

    /// <summary>
    /// Saves the current state of the material, i.e. the editing changes made by the user.
    /// </summary>
    public async Task SaveAsync()
    {
        // Checked before waiting on the lock, so a call on a disposed editor fails at once instead
        // of queuing.
        if (Disposed)
        {
            throw new ObjectDisposedException(null);
        }

        await _updateMaterialLock.WaitAsync();

        try
        {
            if (!HasUnsavedChanges)
            {
                return;
            }

            await SaveMaterialAsync();

            // SaveMaterialAsync leaves the flag true when an edit arrived while it was writing;
            // that edit is only logged here and stays pending for the next save or load.
            if (HasUnsavedChanges)
            {
                _logger.LogDebug(
                    "SaveMaterialAsync task completed, but user made new local changes meanwhile, hence HasUnsavedChanges is still true.");
            }
        }
        finally
        {
            _updateMaterialLock.Release();
        }
    }

    /// <inheritdoc />
    protected override bool ShouldTriggerUpdate(string propertyName)
    {
        // These two busy flags change while the update lock is held; returning false keeps them
        // from counting as triggers, whatever the base class would decide.
        if (propertyName is nameof(ImportingMaterial) or nameof(ExportingMaterial))
        {
            return false;
        }

        return base.ShouldTriggerUpdate(propertyName);
    }

    /// <inheritdoc />
    protected override async Task SendToEltadorAsync()
    {
        // Nothing is sent while no material is loaded; otherwise the live update waits for the
        // lock like every other operation.
        if (_cadMaterialInUse is not null)
        {
            await UpdateMaterialsAsync(_cadMaterialInUse);
        }
    }

    private async Task<ExportedMaterial?> CreateExportedMaterialAsync()
    {
        if (_cadMaterialInUse is null)
        {
            return null;
        }
        // Read without the texture-loading option that LoadMaterialAsync uses, then turned into
        // the export form by the converter.
        var cadMaterial = await _cadMaterialInUse.ReadAsync();
        return _cadMaterialConverter.Convert(cadMaterial);
    }

    private void OnMaterialEntryCollectionChanged(object? sender, EventArgs e)
    {
        // Only disables editing and shows the help text; the material in use and the constituent
        // models keep their current data.
        ResetMaterialEditingState();
    }

    private void OnEntrySelected(object? sender, EntrySelectedEventArgs e)
    {
        if (Disposed)
        {
            return;
        }

        // The load is started without being awaited, so this handler returns at once; quick
        // successive selections queue on the lock and load in arrival order of acquiring it.
        LoadAsync(e.Id);
    }

    private async Task LoadAsync(MaterialEntryId? id)
    {
        await _updateMaterialLock.WaitAsync();

        // UpdatingMaterial marks the load for the whole time the lock is held and is cleared in
        // the finally block even when the load throws.
        UpdatingMaterial = true;

        try
        {
            await LoadMaterialAsync(id);
        }
        finally
        {
            UpdatingMaterial = false;
            _updateMaterialLock.Release();
        }
    }

    private async Task LoadMaterialAsync(MaterialEntryId? id)
    {
        // Recorded before the save and load below, and also when id is null, so the selection
        // reflects the request even if loading fails.
        _selectedCadMaterial = MaterialEntryProvider.ExtractMaterialInstance(id);
        try
        {
            // This save still targets the previous material, because _cadMaterialInUse is replaced
            // only further down; moving the replacement before it would write the old edits into
            // the new material.
            if (HasUnsavedChanges)
            {
                await SaveMaterialAsync();
            }

            // All constituent loads happen inside one combined loading scope, which is disposed
            // even when a read or a load throws.
            using (CreateLoadingScope())
            {
                if (id is not null)
                {
                    var cadMaterial = MaterialEntryProvider.ExtractMaterialInstance(id);
                    _cadMaterialInUse = cadMaterial;
                    var material = await cadMaterial.ReadAsync(TextureSourceOption.LoadTextures);
                    MaterialName = cadMaterial.Name;
                    MaterialEditingEnabled = true;
                    MaterialEditingDisabledText = string.Empty;
                    // The type is set before the constituents load; ToMaterialType throws for an
                    // unknown class, and by then the material in use, its name and the enabled
                    // state have already been set.
                    Type.ActiveValue = ToMaterialType(material);

                    // Every constituent receives the loaded material, whether or not it is
                    // enabled.
                    foreach (var constituentModel in _constituentModels)
                    {
                        constituentModel.LoadMaterial(material);
                    }
                }
                else
                {
                    // A null id clears the editor: no material in use, no name, editing disabled,
                    // and every constituent loaded with null.
                    _cadMaterialInUse = null;
                    MaterialName = null;
                    ResetMaterialEditingState();

                    foreach (var constituentModel in _constituentModels)
                    {
                        constituentModel.LoadMaterial(null);
                    }
                }
            }
        }
        catch (ObjectInvalidException x)
        {
            // A material invalidated in the meantime is logged as a warning; all other errors,
            // including a rethrown save failure, are logged below, and none leave this method.
            _logger.LogWarning($"Tried to load invalidated material ({x.ObjectName})");
        }
        catch (Exception x)
        {
            _logger.LogException(x);
        }
    }

    private bool IsReferencingSelectedMaterial(MaterialEntryId? entryId)
    {
        // Compares the instances with ==, which for these interface-typed values is reference
        // equality.
        return (MaterialEntryProvider.ExtractMaterialInstance(entryId) == _selectedCadMaterial);
    }

    private static bool IsLibraryMaterial(MaterialEntryId? id)
    {
        ICadMaterial? cadMaterial = MaterialEntryProvider.ExtractMaterialInstance(id);
        // True only when the id resolves to a material that has no owning document.
        return cadMaterial is not null && cadMaterial.Document is null;
    }

    /// <summary>
    /// Reloads the selected material when it was changed elsewhere (the editor's own saves are
    /// suspended and its icon updates are ignored), and clears the editor when it was removed.
    /// </summary>
    private void OnMaterialEntriesChanged(object? sender, MaterialEntryChangeEventArgs e)
    {
        if (Disposed || e.Id is null || !IsReferencingSelectedMaterial(e.Id))
        {
            return;
        }

        // Only Replaced and Removed are handled; any other action on the selected entry is
        // ignored.
        switch (e.Action)
        {
            case MaterialEntryChangeAction.Replaced:
                LoadAsync(e.Id);
                break;
            case MaterialEntryChangeAction.Removed:
                // Loading null clears the editor the same way as deselecting.
                LoadAsync(null);
                break;
        }
    }

    private static MaterialType ToMaterialType(Material material)
    {
        // Maps the concrete class of the loaded material to the editor type that
        // CreateCorrectTypeMaterial maps back when building; any other class throws.
        return material switch
        {
            DefaultMaterial => MaterialType.Standard,
            CarpetMaterial => MaterialType.Carpet,
            ClearcoatMaterial => MaterialType.ClearCoat,
            FoliageMaterial => MaterialType.Foliage,
            WaterMaterial => MaterialType.Water,
            GrassMaterial => MaterialType.Grass,
            SelfIlluminatedMaterial => MaterialType.Emissive,
            GlassMaterial => MaterialType.Glass,
            _ => throw new ArgumentOutOfRangeException(nameof(material)),
        };
    }
  
    private async Task UpdateMaterialsAsync(ICadMaterial cadMaterial)
    {
        // Serializes this update with loads and saves. SendToEltadorAsync must therefore not run
        // while the lock is already held.
        await _updateMaterialLock.WaitAsync();

        UpdatingMaterial = true;

        try
        {
            // The material is rebuilt from the enabled constituents on every update, not patched
            // into the stored one.
            var materialUpdate = CreateAndUpdateCorrectTypeMaterial(cadMaterial);
            await _materialEntryProvider.UpdateMaterialEntryWithOverridesAsync(cadMaterial, materialUpdate);

            // With no active rendering session, the update is only written to the material entry.
            var renderingSession = _renderingSessionProvider();

            if (renderingSession is not null)
            {
                var cadExecutionContext = new CadExecutionContext
                {
                    WaitForWorldUpdate = false
                };

                // The context is set only for the overwrite call below and is restored when the
                // scope is disposed at the end of the block.
                using var executionContextScope = CadExecutionContext.SetContext(cadExecutionContext);
                await renderingSession.OverwriteMaterialAsync(cadMaterial, materialUpdate);
            }
        }
        catch (Exception x)
        {
            // Update errors are logged and not rethrown, so the caller that sent the update sees
            // no failure.
            _logger.LogException(x);
        }
        finally
        {
            UpdatingMaterial = false;
            _updateMaterialLock.Release();
        }
    }

    private async Task SaveMaterialAsync()
    {
        if (_cadMaterialInUse is null)
        {
            return;
        }

        // Built outside the try block, so a failure while building skips the error log below and
        // reaches the caller directly.
        var material = CreateAndUpdateCorrectTypeMaterial(_cadMaterialInUse);

        try
        {
            // The returned scope is disposed when the try block exits, so the write and the flag
            // check below both run within it, also when the write throws.
            using var t = _materialEntryProvider.SuspendMaterialEvents(_cadMaterialInUse);

            // Cleared just before the write; an edit during the await sets it again. Example: an
            // edit arrives while WriteAsync is running, the flag becomes true, and
            // HasUnsavedChanges stays true after the save.
            _hasNewLocalChanges = false;

            _logger.LogDebug($"Saving Material '{material.Name}'...");

            await _cadMaterialInUse.WriteAsync(material);
            
            _logger.LogDebug($"Saved Material '{material.Name}'; _hasNewLocalChanges: {_hasNewLocalChanges};");

            if (_hasNewLocalChanges == false)
            {
                HasUnsavedChanges = false;
            }
        }
        catch (Exception x)
        {
            _logger.LogException(x, $"Unable to save material {material.Name}", LogLevel.Error);
            // Rethrown after logging, so SaveAsync and ExportMaterialAsync fail, while
            // LoadMaterialAsync catches it and skips loading the new material.
            throw;
        }
    }

    private Material CreateAndUpdateCorrectTypeMaterial(ICadMaterial cadMaterial)
    {
        var material = CreateCorrectTypeMaterial(cadMaterial);

        // Only enabled constituents write their part; the parts of disabled ones keep the null or
        // zero values set when the material was created.
        foreach (var materialViewModel in _constituentModels.Where(m => m.IsEnabled.ActiveValue))
        {
            materialViewModel.UpdateMaterial(material);
        }

        return material;
    }

    private Material CreateCorrectTypeMaterial(ICadMaterial cadMaterial)
    {
        var name = cadMaterial.Name;

        Material material;

        // The class depends only on the editor's current type, not on the class stored in the CAD
        // material, so changing the type saves the material as the new class.
        switch (Type.ActiveValue)
        {
            case MaterialType.Standard:
                material = new DefaultMaterial
                {
                    Albedo = null,
                    Reflection = null,
                };
                break;
            case MaterialType.Grass:
                material = new GrassMaterial()
                {
                    Albedo = null,
                    Reflection = null,
                    Straw = null,
                };
                break;
            case MaterialType.Water:
                material = new WaterMaterial
                {
                    WaterColor = null,
                    CausticsIntensity = 0,
                    WaveHeight = 0,
                    WaveScale = 0,
                };
                break;
            case MaterialType.Foliage:
                material = new FoliageMaterial
                {
                    Albedo = null,
                    Reflection = null,
                };
                break;
            case MaterialType.ClearCoat:
                material = new ClearcoatMaterial
                {
                    Albedo = null,
                    Reflection = null,
                };
                break;
            case MaterialType.Carpet:
                material = new CarpetMaterial
                {
                    Albedo = null,
                    Reflection = null,
                    Straw = null,
                };
                break;
            case MaterialType.Emissive:
                material = new SelfIlluminatedMaterial
                {
                    Albedo = null,
                    Reflection = null,
                    Illumination = null,
                };
                break;
            case MaterialType.Glass:
                material = new GlassMaterial
                {
                    Albedo = null,
                    Reflection = null,
                    Transparency = null,
                };
                break;
            default:
                // Thrown for a type value that has no case above.
                throw new NotImplementedException();
        }
        // The name always comes from the CAD material, never from MaterialName.
        material.Name = name;
        return material;
    }

    private void ResetMaterialEditingState()
    {
        // Only the editing state changes; the loaded material and its name are left untouched.
        MaterialEditingEnabled = false;
        MaterialEditingDisabledText = MaterialEditor.NoSelection_HelpText;
    }

    private void StripImplicitTransformation(ExportedMaterial exportedMaterial)
    {
        TextureSlotParams StripTransformation(TextureSlotParams texture)
        {
            // Sets the transformation to the unset value and returns the changed params so the
            // caller can store them back into the slot.
            texture.Transformation = TextureTransformationHelper.UnsetTextureTransformation;
            return texture;
        }

        var textureParams = exportedMaterial.Texture;

        // Only the mask, bump and roughness slots are checked, and each slot is reset only when
        // its editor texture reports an implicit transformation; every other slot keeps its
        // transformation.
        if (TransparencyProperties.MaskTexture.HasImplicitTransformation)
        {
            textureParams.MaskTexture = StripTransformation(textureParams.MaskTexture);
        }

        if (BumpProperties.BumpTexture.HasImplicitTransformation)
        {
            textureParams.BumpTexture = StripTransformation(textureParams.BumpTexture);
        }

        if (ReflectiveProperties.RoughnessTexture.HasImplicitTransformation)
        {
            textureParams.RoughnessTexture = StripTransformation(textureParams.RoughnessTexture);
        }

        // The changed params are stored back on the exported material, so the result does not
        // depend on whether the Texture property returned a copy.
        exportedMaterial.Texture = textureParams;
    }
}
