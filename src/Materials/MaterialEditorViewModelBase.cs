/*
 * Base view model for a material editor, plus a window view model that wraps it. It owns ten
 * property-group view models, listens for property changes on them and on itself, and reacts to
 * each relevant change in the same way: it marks unsaved changes, recomputes lock states, and
 * debounces a send to the renderer through the abstract SendToEltadorAsync. The material Type
 * decides which groups are enabled, and changing it copies values between groups. Constituents
 * must be assigned before anything reads TextureSlots or calls SetPropertyAvailability. The window
 * view model forwards save, import and export to the editor and rebuilds its title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.EltadorSettings;
using Eltador.IO;
using Eltador.Localization;
using Eltador.Materials;
using Eltador.RendererApi;
using Eltador.ViewModels.Materials.ExchangeableExport;
using Eltador.ViewModels.Materials.Listing;
using Eltador.ViewModels.Materials.Textures;
using GlmSharp;
using ReactiveUI;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

public abstract class MaterialEditorViewModelBase : MaterialViewModelBase, IDisposable
{
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Filled by SetConstituent in constructor order. Loading scopes, UI resets and lock-state
    /// updates fan out over this list.
    /// </summary>
    private readonly List<MaterialViewModelBase> _constituentModels;
    private readonly Debouncer _sendToEltadorDebouncer;

    /// <summary>
    /// Starts true, so the property panel shows rather than a texture slot;
    /// StopTextureEditingCommand and ResetUiState return to this state.
    /// </summary>
    private bool _materialPropertiesAreSelected = true;
    private bool _materialEditingEnabled = true;
    private bool _updatingMaterial;
    private TextureSlotBase _selectedTextureSlot;
    private bool _displayDeveloperOptions = true;

    protected MaterialEditorViewModelBase(IDispatcher dispatcher, IProjectSettings projectSettings,
        AlbedoMaterialViewModel albedoProperties, TextureCoordinateMaterialViewModel textureCoordinateProperties,
        IlluminationMaterialViewModel illuminationProperties, TransparencyMaterialViewModel transparencyProperties,
        BumpMaterialViewModel bumpProperties, ReflectiveMaterialViewModel reflectiveProperties,
        WaterMaterialViewModel waterProperties, GrassMaterialViewModel grassProperties,
        GrassMaterialViewModel carpetProperties, GlassMaterialViewModelBase glassProperties)
    {
        ProjectSettings = projectSettings;
        _dispatcher = dispatcher;
        _constituentModels = new List<MaterialViewModelBase>();
        // Each edit calls Debounce, so a burst of changes is meant to end in one
        // SendToEltadorAsync call, which is run through the dispatcher.
        _sendToEltadorDebouncer = new Debouncer(() => _dispatcher.Invoke(SendToEltadorAsync),
            20);

        // Type has to exist before SetPropertyAvailability runs at the end of the constructor,
        // because it reads Type.ActiveValue.
        Type = CreateSetting<MaterialType>(nameof(Type));
        DoubleSided = CreateSetting<bool>(nameof(DoubleSided));
        StopTextureEditingCommand = new RelayCommand(_ => MaterialPropertiesAreSelected = true);

        // The readonly fields can be written through ref here only because this is the
        // constructor. SetPropertyAvailability and TextureSlots, which run next, dereference
        // several of these without null checks.
        SetConstituent(ref _albedoProperties, albedoProperties);
        SetConstituent(ref _textureCoordinateProperties, textureCoordinateProperties);
        SetConstituent(ref _illuminationProperties, illuminationProperties);
        SetConstituent(ref _transparencyProperties, transparencyProperties);
        SetConstituent(ref _bumpProperties, bumpProperties);
        SetConstituent(ref _reflectiveProperties, reflectiveProperties);
        SetConstituent(ref _waterProperties, waterProperties);
        SetConstituent(ref _grassProperties, grassProperties);
        SetConstituent(ref _carpetProperties, carpetProperties);
        SetConstituent(ref _glassProperties, glassProperties);

        // TextureSlots is an iterator property, so the instance handed over re-runs its body on
        // each enumeration and reads the slot objects current at that time.
        _textureCoordinateProperties.TextureSlots = TextureSlots;

        // Routes this object's own notifications, such as Type or MaterialName, through the same
        // handler that constituent changes use.
        PropertyChanged += OnPropertyChanged;
        SetPropertyAvailability();
        SetupNonGenerictMaterialTypes();
    }

    public bool UpdatingMaterial
    {
        get => _updatingMaterial;
        protected set => SetProperty(ref _updatingMaterial, value);
    }

    /// <summary>
    /// Four slots in a fixed order: diffuse, bump, roughness, mask. A null group here throws when
    /// the sequence is enumerated.
    /// </summary>
    public IEnumerable<TextureSlotBase> TextureSlots
    {
        get
        {
            yield return AlbedoProperties.DiffuseTexture;
            yield return BumpProperties.BumpTexture;
            yield return ReflectiveProperties.RoughnessTexture;
            yield return TransparencyProperties.MaskTexture;
        }
    }

    public TextureSlotBase SelectedTextureSlot
    {
        get => _selectedTextureSlot;
        set => SetProperty(ref _selectedTextureSlot, value);
    }

    public bool MaterialPropertiesAreSelected
    {
        get => _materialPropertiesAreSelected;
        set => SetProperty(ref _materialPropertiesAreSelected, value);
    }

    public bool MaterialEditingEnabled
    {
        get => _materialEditingEnabled;
        set => SetProperty(ref _materialEditingEnabled, value);
    }

    private string _materialEditingDisabledText;

    public string MaterialEditingDisabledText
    {
        get => _materialEditingDisabledText;
        set => SetProperty(ref _materialEditingDisabledText, value);
    }

    public bool DisplayDeveloperOptions
    {
        // True only when both the local flag and the project's developer setting are true. For a
        // non-developer, setting this to true still reads false.
        get => _displayDeveloperOptions && ProjectSettings.IsDeveloper;
        set => SetProperty(ref _displayDeveloperOptions, value);
    }

    private string _materialName;

    public string MaterialName
    {
        get => _materialName;
        set => SetProperty(ref _materialName, value);
    }

    protected static string MaterialNameFallback => MaterialEditor.NoSelection_Name;
    protected readonly IProjectSettings ProjectSettings;

    public ICommand StopTextureEditingCommand { get; }

    public IReadOnlyCollection<MaterialTypeViewModel> NonGenericMaterialTypes { get; private set; }

    public ICurrentSingleSetting<MaterialType> Type { get; set; }

    public ICurrentSingleSetting<bool> DoubleSided { get; set; }

    private readonly AlbedoMaterialViewModel _albedoProperties;
    public AlbedoMaterialViewModel AlbedoProperties => _albedoProperties;

    private readonly TextureCoordinateMaterialViewModel _textureCoordinateProperties;
    public TextureCoordinateMaterialViewModel TextureCoordinateProperties => _textureCoordinateProperties;

    private readonly IlluminationMaterialViewModel _illuminationProperties;
    public IlluminationMaterialViewModel IlluminationProperties => _illuminationProperties;

    private readonly TransparencyMaterialViewModel _transparencyProperties;
    public TransparencyMaterialViewModel TransparencyProperties => _transparencyProperties;

    private readonly BumpMaterialViewModel _bumpProperties;
    public BumpMaterialViewModel BumpProperties => _bumpProperties;

    private readonly ReflectiveMaterialViewModel _reflectiveProperties;
    public ReflectiveMaterialViewModel ReflectiveProperties => _reflectiveProperties;

    private readonly WaterMaterialViewModel _waterProperties;
    public WaterMaterialViewModel WaterProperties => _waterProperties;

    private readonly GrassMaterialViewModel _grassProperties;
    public GrassMaterialViewModel GrassProperties => _grassProperties;

    private readonly GrassMaterialViewModel _carpetProperties;

    public GrassMaterialViewModel CarpetProperties
    {
        get { return _carpetProperties; }
    }

    private readonly GlassMaterialViewModelBase _glassProperties;

    public GlassMaterialViewModelBase GlassProperties
    {
        get { return _glassProperties; }
    }

    /// <summary>
    /// Set to true by OnPropertyChanged on any relevant edit. EndLoading sets it back to false.
    /// </summary>
    public virtual bool HasUnsavedChanges { get; protected set; }

    /// <summary>
    /// Derives lock states from the material type and the current transparency switch. Each
    /// SetLockedState call receives a lock condition and a value.
    /// </summary>
    public override void UpdateLockStates()
    {
        var materialType = Type.ActiveValue;

        // A missing transparency group counts as no transparency.
        bool hasTransparency = TransparencyProperties?.HasTransparency.ActiveValue ?? false;

        if (AlbedoProperties != null)
        {
            AlbedoProperties.DiffuseTexture
                ?.IsEnabled.SetLockedState(materialType == MaterialType.Water, false);
            AlbedoProperties.TintColor.SetLockedState(hasTransparency, SKColors.White);
        }

        if (TransparencyProperties != null)
        {
            bool hasVideoTexture = AlbedoProperties?.DiffuseTexture?.HoldsVideoTexture ?? false;
            bool hasHeightMapTransparency =
                BumpProperties?.BumpTexture?.BumpMapType.ActiveValue == BumpMapKind.HeightMapTransparency;

            // Example: Foliage, or any type whose bump map is HeightMapTransparency, gives true
            // and locks the transparency switch. A Generic material with a plain height map and no
            // video texture gives false.
            bool hasNoTransparencyTypeSet =
                hasHeightMapTransparency
                || materialType is MaterialType.Foliage or MaterialType.ClearcoatMetal or MaterialType.Illuminated;

            // Example: Glass or Water gives true, so the mask is locked. Foliage with a plain
            // height map gives false. HeightMapTransparency locks the mask for every type.
            bool shouldLockMaskTexture = hasHeightMapTransparency || materialType is
                not (MaterialType.Generic or MaterialType.Foliage or MaterialType.Illuminated);

            TransparencyProperties.HasTransparency
                .SetLockedState(hasNoTransparencyTypeSet || hasVideoTexture, false);

            TransparencyProperties.MaskTexture
                ?.IsEnabled.SetLockedState(shouldLockMaskTexture, false);
        }

        if (BumpProperties != null)
        {
            BumpProperties.BumpTexture
                ?.IsEnabled.SetLockedState(materialType == MaterialType.Water, false);

            BumpProperties.IsDisplacementMapEnabled = materialType != MaterialType.Glass;
        }

        if (ReflectiveProperties != null)
        {
            ReflectiveProperties.RoughnessTexture
                ?.IsEnabled.SetLockedState(materialType == MaterialType.Water, false);

            bool shouldMetallicBeEnabled =
                    materialType is MaterialType.Generic
                        or MaterialType.ClearcoatMetal;

            ReflectiveProperties.Metallic
                .SetLockedState(!shouldMetallicBeEnabled || hasTransparency, 0d);

            ReflectiveProperties.IsMetallicSettingEnabled = materialType != MaterialType.Glass;
        }
    }

    /// <summary>
    /// Collects one scope from each constituent and wraps them with this object in a LoadingScope,
    /// so loading state covers the whole editor together.
    /// </summary>
    public override IDisposable CreateLoadingScope()
    {
        var loadingScopes = _constituentModels.Select(m => m.CreateLoadingScope()).ToArray();
        return new LoadingScope(this, loadingScopes);
    }

    public override void ResetUiState()
    {
        SelectedTextureSlot = null;
        MaterialPropertiesAreSelected = true;

        _constituentModels.ForEach(m => m.ResetUiState());
    }

    protected Exception LoadError;

    protected bool Disposed;

    /// <summary>
    /// Shared handler for this object and all constituents. It does nothing while disposed, while
    /// loading, or for UI-only property names. The type change runs before lock states are
    /// recomputed because it changes values and enabled groups that the lock rules read.
    /// </summary>
    protected void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (Disposed || Loading || !ShouldTriggerUpdate(e.PropertyName))
            return;

        HasUnsavedChanges = true;

        if (sender == this && e.PropertyName == nameof(Type))
            OnMaterialTypeChanged();

        UpdateLockStates();
        _constituentModels.ForEach(m => m.UpdateLockStates());

        _sendToEltadorDebouncer.Debounce();
    }

    /// <summary>
    /// Matches by property name only, whatever the sender, so an IsEnabled change raised by a
    /// constituent is ignored too. Derived classes can extend the list.
    /// </summary>
    protected virtual bool ShouldTriggerUpdate(string propertyName)
    {
        return propertyName
            is not nameof(IsEnabled)
            and not nameof(MaterialPropertiesAreSelected)
            and not nameof(UpdatingMaterial)
            and not nameof(MaterialEditingEnabled)
            and not nameof(MaterialEditingDisabledText)
            and not nameof(SelectedTextureSlot)
            and not nameof(DisplayDeveloperOptions);
    }

    private void OnMaterialTypeChanged()
    {
        // Read before SetPropertyAvailability, which disables the glass group for every type
        // except Glass. In this class only the Glass case enables it, so this tells whether the
        // previous type was Glass.
        bool wasGlassEnabled = GlassProperties.IsEnabled.ActiveValue;

        SetPropertyAvailability();

        if (Type.ActiveValue == MaterialType.ClearcoatMetal)
            ReflectiveProperties.ApplyPresetsForClearCoatMaterial();

        if (Type.ActiveValue == MaterialType.Illuminated)
            IlluminationProperties.ApplyPresetsForIlluminatedMaterial();

        if (Type.ActiveValue == MaterialType.Water)
            WaterProperties.WaterColor.SerializedValue = AlbedoProperties.DiffuseColor.SerializedValue;

        if (Type.ActiveValue == MaterialType.Glass)
        {
            TransparencyProperties.HasTransparency.SerializedValue = true;
            // Example: if the tint was changed from MaterialDefaults.TintColor, the glass keeps
            // that tint. Otherwise it takes the diffuse color.
            GlassProperties.BaseColor.SerializedValue =
                TransparencyProperties.TintColor.SerializedValue != MaterialDefaults.TintColor
                    ? TransparencyProperties.TintColor.SerializedValue
                    : AlbedoProperties.DiffuseColor.SerializedValue;

            GlassProperties.ImageFade.SerializedValue = AlbedoProperties.ImageFade.SerializedValue;

            // HeightMapTransparency is changed to a plain height map for glass. For the Glass type
            // the mask is locked anyway.
            if (BumpProperties.SelectedHeightMapType == BumpMapKind.HeightMapTransparency)
                BumpProperties.SelectedHeightMapType = BumpMapKind.HeightMap;
        }

        if (wasGlassEnabled) // migrate the color to the common materials
        {
            // Checks the enabled state left by SetPropertyAvailability, so only the groups the new
            // type uses receive the glass values.
            if (AlbedoProperties.IsEnabled.ActiveValue)
            {
                AlbedoProperties.DiffuseColor.SerializedValue = GlassProperties.BaseColor.SerializedValue;
                AlbedoProperties.ImageFade.SerializedValue = GlassProperties.ImageFade.SerializedValue;
            }

            if (TransparencyProperties.IsEnabled.ActiveValue)
            {
                TransparencyProperties.TintColor.SerializedValue = GlassProperties.BaseColor.SerializedValue;
                TransparencyProperties.HasTransparency.SerializedValue = true;
            }
        }
    }

    /// <summary>
    /// After a failed load, editing is disabled and the error message is put into the localized
    /// text. On success only the flag is set, and the text is left as it was.
    /// </summary>
    protected virtual void UpdateMaterialEditingEnabled()
    {
        if (LoadError != null)
        {
            MaterialEditingEnabled = false;
            MaterialEditingDisabledText = string.Format(MaterialEditor.Material_LoadFailed_Body, LoadError.Message);
        }
        else
        {
            MaterialEditingEnabled = true;
        }
    }

    /// <summary>
    /// Called only through the debouncer and the dispatcher, after a burst of edits settles.
    /// </summary>
    protected abstract Task SendToEltadorAsync();

    protected override void EndLoading()
    {
        // Availability is set first so the enabled groups match the loaded Type. The unsaved flag
        // is cleared last, so the freshly loaded state counts as saved.
        SetPropertyAvailability();
        base.EndLoading();
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// Builds the list of groups the current type uses and enables them, then disables every other
    /// non-null group among the ten. Example: Water enables only WaterProperties and disables the
    /// other nine. Generic and any type without a case use the default set.
    /// </summary>
    private void SetPropertyAvailability()
    {
        List<MaterialViewModelBase> enabledProperties = new();

        // The title is reset on every call because the Glass case renames a texture of its own,
        // and a later type change should not carry a stale albedo title.
        AlbedoProperties.DiffuseTexture.Title = MaterialEditor.Albedo_Title;
        switch (Type.ActiveValue)
        {
            case MaterialType.Grass:
                enabledProperties.Add(AlbedoProperties);
                enabledProperties.Add(BumpProperties);
                enabledProperties.Add(ReflectiveProperties);
                enabledProperties.Add(GrassProperties);
                break;
            case MaterialType.Water:
                enabledProperties.Add(WaterProperties);
                break;
            case MaterialType.Foliage:
                enabledProperties.Add(AlbedoProperties);
                enabledProperties.Add(TextureCoordinateProperties);
                enabledProperties.Add(TransparencyProperties);
                enabledProperties.Add(BumpProperties);
                enabledProperties.Add(ReflectiveProperties);
                break;
            case MaterialType.ClearcoatMetal:
                enabledProperties.Add(AlbedoProperties);
                enabledProperties.Add(TextureCoordinateProperties);
                enabledProperties.Add(BumpProperties);
                enabledProperties.Add(ReflectiveProperties);
                break;
            case MaterialType.Carpet:
                enabledProperties.Add(AlbedoProperties);
                enabledProperties.Add(BumpProperties);
                enabledProperties.Add(ReflectiveProperties);
                enabledProperties.Add(CarpetProperties);
                break;
            case MaterialType.Illuminated:
                enabledProperties.Add(IlluminationProperties);
                enabledProperties.Add(AlbedoProperties);
                enabledProperties.Add(TextureCoordinateProperties);
                enabledProperties.Add(BumpProperties);
                enabledProperties.Add(ReflectiveProperties);
                enabledProperties.Add(TransparencyProperties);
                break;
            case MaterialType.Glass:
                GlassProperties.BaseTexture.Title = MaterialEditor.BaseTexture_Name;
                enabledProperties.Add(GlassProperties);
                enabledProperties.Add(TextureCoordinateProperties);
                enabledProperties.Add(BumpProperties);
                enabledProperties.Add(ReflectiveProperties);
                break;
            default:
                enabledProperties.Add(AlbedoProperties);
                enabledProperties.Add(TextureCoordinateProperties);
                enabledProperties.Add(BumpProperties);
                enabledProperties.Add(ReflectiveProperties);
                enabledProperties.Add(TransparencyProperties);
                break;
        }

        // Nulls are removed before Enable is called. allProperties filters nulls too, so missing
        // groups are skipped on both passes.
        enabledProperties = enabledProperties.Where(p => p != null).ToList();
        enabledProperties.ForEach(p => p.Enable());

        var allProperties = new List<MaterialViewModelBase>
        {
            AlbedoProperties,
            TextureCoordinateProperties,
            IlluminationProperties,
            TransparencyProperties,
            BumpProperties,
            ReflectiveProperties,
            WaterProperties,
            GrassProperties,
            CarpetProperties,
            GlassProperties
        }.Where(p => p != null);
        allProperties.Where(p => !enabledProperties.Contains(p))
            .ForEach(p => p.Disable());
    }

    /// <summary>
    /// Lists seven types, each with its localized name. Generic is not among them.
    /// </summary>
    private void SetupNonGenerictMaterialTypes()
    {
        NonGenericMaterialTypes = new List<MaterialTypeViewModel>
        {
            new(MaterialEditor.MaterialType_Carpet_Name, MaterialType.Carpet),
            new(MaterialEditor.MaterialType_Clearcoat_Name, MaterialType.ClearcoatMetal),
            new(MaterialEditor.MaterialType_Foliage_Name, MaterialType.Foliage),
            new(MaterialEditor.MaterialType_Glass_Name, MaterialType.Glass),
            new(MaterialEditor.MaterialType_Grass_Name, MaterialType.Grass),
            new(MaterialEditor.MaterialType_SelfIlluminated_Name, MaterialType.Illuminated),
            new(MaterialEditor.MaterialType_Water_Name, MaterialType.Water)
        };
    }

    /// <summary>
    /// Assigns the field, registers OnPropertyChanged for the constituent's changes with this
    /// object as owner, and adds it to the list used for fan-out.
    /// </summary>
    private void SetConstituent<T>(ref T property, T value) where T : MaterialViewModelBase
    {
        property = value;
        PropertyChangedWeakEventManager.AddHandler(property, OnPropertyChanged, this);
        _constituentModels.Add(property);
    }

    public void Dispose()
    {
        // Set before the debouncer stops, so any change arriving afterwards is ignored by the
        // Disposed guard in OnPropertyChanged.
        Disposed = true;
        // A send still pending would reach the renderer after Dispose.
        _sendToEltadorDebouncer.Stop();
    }
}

/// <summary>
/// Window-level view model that combines the editor with the material list. It keeps Title and
/// TexturePath notifications up to date and resets the editor's UI state when a list entry is
/// selected.
/// </summary>
public sealed class MaterialEditorWindowViewModel : MaterialViewModelBase, IDisposable
{
    private readonly IExchangeableMaterialExporter _exchangeableMaterialExporter;
    private readonly ICadDocument _document;
    private bool _disposed;

    public MaterialEditorViewModel MaterialEditorModel { get; }
    public MaterialListViewModel MaterialListModel { get; }
    public string TexturePath => _exchangeableMaterialExporter.ImportedTexturesPath;

    /// <summary>
    /// Example: the editor title, then " - " and the document name, then " - " and the material
    /// name. The material name is left out while editing is disabled, for instance after a load
    /// error.
    /// </summary>
    public string Title
    {
        get
        {
            var titleBuilder = new StringBuilder(MaterialEditor.Title);
            titleBuilder.Append($" - {_document.Name}");

            if (MaterialEditorModel.MaterialEditingEnabled)
            {
                titleBuilder.Append($" - {MaterialEditorModel.MaterialName}");
            }

            return titleBuilder.ToString();
        }
    }

    public MaterialEditorWindowViewModel(MaterialEditorViewModel materialEditorViewModel,
        MaterialListViewModel materialListViewModel, IMaterialEntrySelectionHandler materialSelectionHandler,
        IExchangeableMaterialExporter exchangeableMaterialExporter, ICadDocuments cadDocuments, ICadDocument document)
    {
        MaterialListModel = materialListViewModel;
        MaterialEditorModel = materialEditorViewModel;
        _exchangeableMaterialExporter = exchangeableMaterialExporter;
        _document = document;

        // Title is raised again for every editor property change and for every active-document
        // change. The exporter subscription only listens for ImportedTexturesPath.
        materialSelectionHandler.EntrySelected += WeakEventHandler.Build<EntrySelectedEventArgs>(
            OnMaterialEntrySelected, this, h => materialSelectionHandler.EntrySelected -= h);
        PropertyChangedWeakEventManager.AddHandler(_exchangeableMaterialExporter,
            ExchangeableMaterialExport_ImportedTexturesPathChanged, this,
            [nameof(IExchangeableMaterialExporter.ImportedTexturesPath)]);
        PropertyChangedWeakEventManager.AddHandler(MaterialEditorModel,
            (s, e) => RaisePropertyChanged(nameof(Title)), this);
        cadDocuments.ActiveDocumentChanged += WeakEventHandler.Build<ActiveDocumentChangedEventArgs>(
            (s, e) => RaisePropertyChanged(nameof(Title)), this, h => cadDocuments.ActiveDocumentChanged -= h);
    }

    public Task SaveAsync() =>
        MaterialEditorModel.SaveAsync();

    public async Task<MaterialNameValidationResult> ValidateMaterialNameAsync(string materialName) =>
        await MaterialEditorModel.ValidateMaterialNameAsync(materialName);

    public async Task<string> SanitizeMaterialNameAsync(string materialName) =>
        await MaterialEditorModel.SanitizeMaterialNameAsync(materialName);

    /// <summary>
    /// Selects the imported entry in the list only when the import succeeded and returned an entry
    /// id. The result is returned either way.
    /// </summary>
    public async Task<MaterialImportResult> TryImportMaterialAsync(
        string importFile, string materialName, Func<string, bool> confirmTextureOverwrite)
    {
        var importResult = await MaterialEditorModel.ImportMaterialAsync(
            importFile, materialName, confirmTextureOverwrite);

        if (importResult.Succeeded && importResult.MaterialEntryId != null)
        {
            MaterialListModel.SelectEntryById(importResult.MaterialEntryId);
        }

        return importResult;
    }

    public Task ExportMaterialAsync(string exportFile) =>
        MaterialEditorModel.ExportMaterialAsync(exportFile);

    public override void ResetUiState()
    {
        MaterialEditorModel.ResetUiState();
    }

    public void Dispose()
    {
        // The flag stops late selection events from calling ResetUiState on the disposed editor.
        _disposed = true;
        MaterialEditorModel.Dispose();
        MaterialListModel.Dispose();
    }

    private void ExchangeableMaterialExport_ImportedTexturesPathChanged(
        object sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        RaisePropertyChanged(nameof(TexturePath));

    /// <summary>
    /// A newly selected material opens on the property panel with no texture slot selected.
    /// </summary>
    private void OnMaterialEntrySelected(object sender, EntrySelectedEventArgs e)
    {
        if (!_disposed)
        {
            ResetUiState();
        }
    }
}
