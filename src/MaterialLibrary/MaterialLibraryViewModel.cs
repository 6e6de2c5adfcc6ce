/*
 * Drives a material-library browser. It queries the deployment service for materials and category
 * hit counts, filtered by search text and category, and it tracks favorites and new items. It also
 * lets the user preview a selected library material on a target CAD material in the running
 * renderer, then either overwrite that target or import the material under a new unique name.
 * Setting SearchTerms or SelectedCategory starts a load. Setting SelectedMaterial moves
 * ReplacingMaterialState and starts a preview whose task ReplaceTargetMaterialAsync later awaits
 * instead of downloading again. The preview task and two cancellation sources are shared fields
 * that each operation clears only while they still hold its own instance.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Content;
using Eltador.EltadorSettings.Localization;
using Eltador.FeatureFlags;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.FileSystem;
using Eltador.Helper;
using Eltador.License.Services;
using Eltador.Materials;
using Eltador.MaterialDeployment.Adapter.Clients;
using Eltador.MaterialDeployment.Adapter.DTOs;
using Eltador.RendererApi;
using Eltador.ViewModels.ClickTracking;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.Materials.ExchangeableExport;
using Eltador.ViewModels.Materials.ExchangeableImport;
using Eltador.ViewModels.Materials.Listing;
using MaterialImportResult = Eltador.ViewModels.Materials.MaterialImportResult;

namespace Eltador.ViewModels.MaterialLibrary;

public sealed partial class MaterialLibraryViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Ids of the two virtual categories. LoadMaterialsAsync sends no category to the service for
    /// them and filters the returned items locally instead.
    /// </summary>
    public static readonly Guid FavoriteCategoryId = Guid.Parse("1a4c5960-ca8e-4ef2-b83b-e12c424132e7");
    public static readonly Guid NewCategoryId = Guid.Parse("29553cd0-7197-4756-9612-701502eb8f2a");
    /// <summary>
    /// Preview textures are written here, apart from the exporter's ImportedTexturesPath, which
    /// only replacement writes to.
    /// </summary>
    public static readonly string TexturesTempDirectory = Path.Combine(TempPath.GetTempPath(),
        "EltadorMaterialLibraryPreviewTextures");

    private readonly IMaterialDeploymentClient _materialDeploymentClient;
    private readonly ILanguagesProvider _languagesProvider;
    private readonly INewContentItemManager _newContentItemManager;
    private readonly IExchangeableMaterialExporter _exchangeableMaterialExporter;
    private readonly IMaterialImporter _materialImporter;
    private readonly MaterialFavoritesManager _favoritesManager;
    private readonly IEltadorInstance _eltadorInstance;
    private readonly ExchangeableMaterialTextureTempFilesHelper _exchangeableMaterialTextureFilesHelper;
    private readonly IChaosSessionManager _chaosSessionManager;
    private readonly IVersionReader _versionReader;
    private readonly TryGetRenderingSession _renderingSessionProvider;
    private readonly ExportedMaterialConverter _exportedMaterialConverter;
    private readonly ILogger _logger;

    /// <summary>
    /// A single-slot gate. LoadMaterialsAsync takes it with a zero timeout, so a load requested
    /// while another runs is dropped, not queued. The running load's re-query loop then picks up
    /// the newer terms or category.
    /// </summary>
    private readonly SemaphoreSlim _searchSemaphore = new(1, 1);
    /// <summary>
    /// Task of the current preview download and send. ReplaceTargetMaterialAsync awaits it to reuse
    /// the unpacked package; null means there is nothing to reuse and replacement downloads the
    /// package itself.
    /// </summary>
    private Task<ExchangeableMaterialPackage>? _previewTask;
    /// <summary>
    /// Cancels the download inside the running PreviewMaterialAsync call, which creates this source
    /// and clears it again.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    /// <summary>
    /// Cancels only the UI continuation that maps a preview's outcome onto ReplacingMaterialState.
    /// This lets replacement take over the preview task without that continuation later overwriting
    /// Applying or Applied.
    /// </summary>
    private CancellationTokenSource? _previewCompletionHandlerCancellation;

    /// <summary>
    /// Starts true, so the view shows loading until the first load finishes.
    /// </summary>
    private bool _isLoading = true;
    private string? _searchTerms;
    private Guid? _selectedCategory;
    private int _totalMaterialCount;
    private int _favoriteMaterialCount;
    private int _newMaterialCount;
    private IReadOnlyList<MaterialDefinitionViewModel>? _materials;
    private IReadOnlyList<CategoryViewModel>? _categories;

    /// <summary>
    /// The CAD material that preview and replacement act on. Renderer updates are skipped unless
    /// its native id is an ICadMaterial.
    /// </summary>
    private MaterialEntryId? _targetMaterialId;
    private string? _targetMaterialName;
    private ReplacingMaterialStates _replacingMaterialState;

    private MaterialDefinitionViewModel? _selectedMaterial;

    /// <summary>
    /// Raised for faulted loads started through BeginLoadMaterials; cancelled loads raise nothing.
    /// </summary>
    public event EventHandler<UnobservedTaskExceptionEventArgs>? QueryError;

    /// <summary>
    /// Raised on the UI scheduler when a preview task faults.
    /// </summary>
    public event EventHandler<UnobservedTaskExceptionEventArgs>? PreviewError;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string? SearchTerms
    {
        get => _searchTerms;
        set
        {
            if (SetProperty(ref _searchTerms, value))
                BeginLoadMaterials();
        }
    }

    public Guid? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
                BeginLoadMaterials();
        }
    }

    public int TotalMaterialCount
    {
        get => _totalMaterialCount;
        private set => SetProperty(ref _totalMaterialCount, value);
    }

    public int FavoriteMaterialCount
    {
        get => _favoriteMaterialCount;
        private set => SetProperty(ref _favoriteMaterialCount, value);
    }

    public int NewMaterialCount
    {
        get => _newMaterialCount;
        private set => SetProperty(ref _newMaterialCount, value);
    }

    public IReadOnlyList<MaterialDefinitionViewModel>? Materials
    {
        get => _materials;
        private set => SetProperty(ref _materials, value);
    }

    public IReadOnlyList<CategoryViewModel>? Categories
    {
        get => _categories;
        private set => SetProperty(ref _categories, value);
    }

    public MaterialEntryId? TargetMaterialId
    {
        get => _targetMaterialId;
        set => SetProperty(ref _targetMaterialId, value);
    }

    public string? TargetMaterialName
    {
        get => _targetMaterialName;
        set => SetProperty(ref _targetMaterialName, value);
    }

    public ReplacingMaterialStates ReplacingMaterialState
    {
        get => _replacingMaterialState;
        private set => SetProperty(ref _replacingMaterialState, value);
    }

    public MaterialDefinitionViewModel? SelectedMaterial
    {
        get => _selectedMaterial;
        set
        {
            // Once replacement is Applying or Applied, the selection is locked. Any other real
            // change restarts or removes the preview.
            if (ReplacingMaterialState is ReplacingMaterialStates.Applying
                or ReplacingMaterialStates.Applied)
            {
                throw new InvalidOperationException("Material cannot be changed after replacement starts.");
            }

            if (SetProperty(ref _selectedMaterial, value))
            {
                UpdateReplacingMaterialState();
            }
        }
    }

    /// <summary>
    /// The constructor's weak property handler re-announces this property when the exporter's
    /// ImportedTexturesPath changes.
    /// </summary>
    public string TexturePath => _exchangeableMaterialExporter.ImportedTexturesPath;

    public MaterialLibraryViewModel(
        IMaterialDeploymentClient materialDeploymentClient,
        ILanguagesProvider languagesProvider,
        INewContentItemManager newContentItemManager,
        IExchangeableMaterialExporter exchangeableMaterialExporter,
        IMaterialImporter materialImporter,
        MaterialFavoritesManager materialFavoritesManager,
        IEltadorInstance eltadorInstance,
        TryGetRenderingSession renderingSessionProvider,
        ExportedMaterialConverter exportedMaterialConverter,
        ExchangeableMaterialTextureTempFilesHelper exchangeableMaterialTextureFilesHelper,
        IChaosSessionManager chaosSessionManager,
        IVersionReader versionReader,
        ILogger logger)
    {
        _materialDeploymentClient = materialDeploymentClient;
        _languagesProvider = languagesProvider;
        _newContentItemManager = newContentItemManager;
        _exchangeableMaterialExporter = exchangeableMaterialExporter;
        _materialImporter = materialImporter;
        _favoritesManager = materialFavoritesManager;
        _eltadorInstance = eltadorInstance;
        _renderingSessionProvider = renderingSessionProvider;
        _exportedMaterialConverter =  exportedMaterialConverter;
        _exchangeableMaterialTextureFilesHelper = exchangeableMaterialTextureFilesHelper;
        _chaosSessionManager = chaosSessionManager;
        _versionReader = versionReader;
        _logger = logger;

        // Weak subscription; the last argument tells the builder how to detach the handler from
        // the favorites manager.
        _favoritesManager.FavoritesCountChanged += WeakEventHandler.Build(
            OnFavoritesCountChanged,
            this,
            h => _favoritesManager.FavoritesCountChanged -= h);

        PropertyChangedWeakEventManager.AddHandler(
            _exchangeableMaterialExporter,
            ExchangeableMaterialExport_ImportedTexturesPathChanged,
            this,
            nameof(_exchangeableMaterialExporter.ImportedTexturesPath));

        // No material is selected yet, so this only picks NoSelection or NotRunning.
        UpdateReplacingMaterialState();
    }

    /// <summary>
    /// With no selection, any state beyond NoSelection or NotRunning means a preview may have
    /// reached the renderer, so it is cancelled and reverted. With a selection and a running
    /// instance, a new preview starts. Without a running instance nothing can be previewed, so the
    /// state goes straight to ReadyToConfirm.
    /// </summary>
    private void UpdateReplacingMaterialState()
    {
        if (SelectedMaterial == null)
        {
            if (ReplacingMaterialState is not (ReplacingMaterialStates.NoSelection or ReplacingMaterialStates.NotRunning))
            {
                RemovePreview();
            }

            ReplacingMaterialState = _eltadorInstance.IsRunning
                ? ReplacingMaterialStates.NoSelection
                : ReplacingMaterialStates.NotRunning;
            return;
        }

        if (_eltadorInstance.IsRunning)
        {
            // Captured locally, so the cleanup continuation disposes this preview's source even
            // after a newer preview has replaced the field.
            var completionCts = _previewCompletionHandlerCancellation = new CancellationTokenSource();
            
            ReplacingMaterialState = ReplacingMaterialStates.Previewing;
            _previewTask = PreviewMaterialAsync();

            // Both continuations run on the context captured here, so state changes and
            // PreviewError happen on the thread that set SelectedMaterial.
            // FromCurrentSynchronizationContext throws when there is no synchronization context.
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            _ = _previewTask
                .ContinueWith(HandlePreviewResult, completionCts.Token, TaskContinuationOptions.None, uiScheduler)
                .ContinueWith(_ =>
                {
                    // This runs whether or not the first continuation was cancelled. It clears the
                    // field only if it still holds this preview's source.
                    Interlocked.CompareExchange(
                        ref _previewCompletionHandlerCancellation,
                        null,
                        completionCts);
                    completionCts.Dispose();
                }, uiScheduler);
        }
        else
        {
            // An earlier preview's task belongs to another selection; replace downloads this one.
            _previewTask = null;
            ReplacingMaterialState = ReplacingMaterialStates.ReadyToConfirm;
        }
    }

    private void HandlePreviewResult(Task<ExchangeableMaterialPackage> task)
    {
        // A cancelled preview leaves the state alone, because whoever cancelled it (CancelPreview,
        // a newer selection, or replacement) sets the state itself.
        if (task.Status == TaskStatus.RanToCompletion)
        {
            ReplacingMaterialState = ReplacingMaterialStates.ReadyToConfirm;
        }
        else if (task.Status == TaskStatus.Canceled)
        {
            // leave state
        }
        else if (task.Status == TaskStatus.Faulted)
        {
            ReplacingMaterialState = ReplacingMaterialStates.PreviewFailed;
            // task.Exception is an AggregateException wrapping the download, license or renderer
            // failure.
            PreviewError?.Invoke(this, new UnobservedTaskExceptionEventArgs(task.Exception));
        }
    }
    
    private async Task<ExchangeableMaterialPackage> PreviewMaterialAsync()
    {
        if (SelectedMaterial == null)
            throw new InvalidOperationException("No material selected");
        
        // The license is checked before any download starts.
        _chaosSessionManager.VerifyLicense(ProductId.Eltador);
        
        // Cancels a preview that is still downloading before installing this call's source.
        _previewCancellation?.Cancel();
        var cts = _previewCancellation = new CancellationTokenSource();
        try
        {
            using var package = await _materialDeploymentClient.GetMaterialPackageAsync(SelectedMaterial.Id, cts.Token);
            
            var materialImport = ExchangeableMaterialPacker.UnpackMaterialPackage(package);

            // Textures go to temp files only when the package carries any.
            if (materialImport.Textures.Any())
            {
                _exchangeableMaterialTextureFilesHelper
                    .WriteMaterialTexturesToTempFiles(
                        TexturesTempDirectory,
                        materialImport.Material,
                        materialImport.Textures);
            }
            
            // Checked after the texture files are written and before the renderer is touched, so a
            // superseded preview never overwrites the target.
            cts.Token.ThrowIfCancellationRequested();
            
            await SendToEltadorAsync(materialImport);
            
            return materialImport;
        }
        finally
        {
            // Clears the field only if a newer preview has not replaced it; the local source is
            // disposed in either case.
            Interlocked.CompareExchange(ref _previewCancellation, null, cts);
            cts.Dispose();
        }
    }
    
    /// <summary>
    /// Pushes the unpacked material into the live rendering session over the target. It silently
    /// returns when there is no session or the target's native id is not a CAD material. The
    /// conversion runs exchangeable material to exported material (with coerced transformation) to
    /// the CAD-side material.
    /// </summary>
    private async Task SendToEltadorAsync(ExchangeableMaterialPackage material)
    {
        var renderingSession = _renderingSessionProvider();
        if (renderingSession is not { } session)
        {
            return;
        }
        
        if (TargetMaterialId?.GetNativeId() is not ICadMaterial targetMaterial)
        {
            return;
        }
        
        var exportedMaterial = ExchangeableMaterialConverter.ConvertToExportedMaterialWithCoercedTransformation(material.Material);

        var materialForCad = _exportedMaterialConverter.Convert(exportedMaterial.Name, exportedMaterial);
        
        // WaitForWorldUpdate is off only for this overwrite; disposing the returned context at the
        // end of the method ends this setting.
        using var executionContext = CadExecutionContext.SetContext(new CadExecutionContext
        {
            WaitForWorldUpdate = false
        });

        await session.OverwriteMaterialAsync(targetMaterial, materialForCad);
    }

    /// <summary>
    /// Undoes SendToEltadorAsync by reading the target's own material back, with textures
    /// referenced by path, and writing it into the session. The same missing-session and
    /// non-CAD-target cases return without doing anything.
    /// </summary>
    private async Task RevertInEltadorAsync()
    {
        var renderingSession = _renderingSessionProvider();
        if (renderingSession is null)
        {
            return;
        }
        
        if (TargetMaterialId?.GetNativeId() is not ICadMaterial targetMaterial)
        {
            return;
        }
        
        var material = await targetMaterial.ReadAsync(TextureSourceOption.Path);
        
        using var executionContext = CadExecutionContext.SetContext(new CadExecutionContext
        {
            WaitForWorldUpdate = false
        });
        
        await renderingSession.OverwriteMaterialAsync(targetMaterial, material);
    }

    /// <summary>
    /// Stops a running preview and restores the target's own material in the renderer (not
    /// awaited; a failure is only logged).
    /// </summary>
    private void RemovePreview()
    {
        _previewCancellation?.Cancel();
        _previewTask = null;
        _ = RevertInEltadorAsync().ContinueWith(
            t => _logger.LogException(t.Exception!.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Marks the preview as failed, so a later replacement downloads the package afresh instead of
    /// awaiting the dropped task. The renderer is not reverted here.
    /// </summary>
    public void CancelPreview()
    {
        _previewCancellation?.Cancel();
        ReplacingMaterialState = ReplacingMaterialStates.PreviewFailed;
        _previewTask = null;
    }

    /// <summary>
    /// Downloads or reuses the package, writes its textures to ImportedTexturesPath (the callback
    /// confirms each overwrite), and imports it under TargetMaterialName. The state goes Applying,
    /// then Applied on success, or back to ReadyToConfirm on any failure.
    /// </summary>
    public async Task ReplaceTargetMaterialAsync(Func<string, Task<bool>> confirmTextureOverwrite, CancellationToken cancellationToken = default)
    {
        if (SelectedMaterial == null)
            throw new InvalidOperationException("No material selected");

        // Read before switching to Applying, because it decides whether the preview task's result
        // may be reused.
        var previewFailed = ReplacingMaterialState == ReplacingMaterialStates.PreviewFailed;
        ReplacingMaterialState = ReplacingMaterialStates.Applying;
        try
        {
            ExchangeableMaterialPackage material;
            // No preview task exists when the instance was not running or the preview was removed.
            // A failed preview cannot be reused either; in both cases the package is fetched here.
            if (_previewTask == null || previewFailed)
            {
                using var package = await _materialDeploymentClient.GetMaterialPackageAsync(SelectedMaterial.Id, cancellationToken);
                material = ExchangeableMaterialPacker.UnpackMaterialPackage(package);
            }
            else
            {
                // Stops HandlePreviewResult from later setting ReadyToConfirm or PreviewFailed
                // over Applying or Applied.
                _previewCompletionHandlerCancellation?.Cancel();
                _previewCompletionHandlerCancellation = null;
                
                // The caller's token cannot reach the already running preview, so it is forwarded
                // by cancelling the preview's own source.
                using var registration = cancellationToken.Register(() => _previewCancellation?.Cancel());
                try
                {
                    material = await _previewTask;
                }
                catch
                {
                    // A failed preview task is dropped so the next attempt downloads the package
                    // itself.
                    _previewTask = null;
                    throw;
                }
            }
            
            // The confirmation callback is waited on synchronously. Running it on the thread pool
            // keeps that blocking wait off the calling thread.
            await Task.Run(() => _exchangeableMaterialTextureFilesHelper
                .TryWriteMaterialTexturesToTargetDirectory(
                    _exchangeableMaterialExporter.ImportedTexturesPath,
                    material.Material,
                    material.Textures,
                    s => confirmTextureOverwrite(s).GetAwaiter().GetResult()), cancellationToken);

            await _materialImporter.ImportMaterialAsync(TargetMaterialName, material.Material);

            MaterialLibraryImportObserver.OnMaterialImportComplete(
                new MaterialLibraryImportUserAction(SelectedMaterial.Id));
            
            ReplacingMaterialState = ReplacingMaterialStates.Applied;
        }
        catch
        {
            // Any failure, including cancellation, returns to ReadyToConfirm so the user can
            // retry; the exception still reaches the caller.
            ReplacingMaterialState = ReplacingMaterialStates.ReadyToConfirm;
            throw;
        }
    }

    private void ExchangeableMaterialExport_ImportedTexturesPathChanged(object? sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(TexturePath));
    }

    private void OnFavoritesCountChanged(object? sender, EventArgs e)
    {
        // Counts the favorite ids present in the current list. For example, 5 favorites of which 2
        // are listed gives 2. Intersect also ignores duplicates, and with no list yet the count is
        // 0.
        FavoriteMaterialCount = Materials == null ? 0 :
            _favoritesManager.GetIdentifiers()
                .Intersect(Materials.Select(m => m.Id))
                .Count();
    }

    private void PromoCodeStorage_OnPromoCodesChanged(object? sender, EventArgs e)
    {
        BeginLoadMaterials();
    }

    /// <summary>
    /// Fire and forget: only faults are reported, through QueryError.
    /// </summary>
    public void BeginLoadMaterials(CancellationToken cancellationToken = default)
    {
        _ = LoadMaterialsAsync(cancellationToken).ContinueWith(t => QueryError?.Invoke(
            this, new UnobservedTaskExceptionEventArgs(t.Exception)), 
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task LoadMaterialsAsync(CancellationToken cancellationToken = default)
    {
        // Zero timeout: returns at once when another load holds the gate.
        if (!_searchSemaphore.Wait(0))
        {
            return;
        }

        try
        {
            IsLoading = true;

            var clientVersion = _versionReader.ReadProductVersion();

            MaterialQueryMetaData items;
            string? capturedTerms;
            Guid? capturedCategory;
            
            // Repeats the query until the search terms and the category are unchanged across one
            // round trip. That way the results never belong to text or a category the user has
            // already replaced.
            while (true)
            {
                // Terms and category are captured before the await. The filters applied below and
                // the staleness check both use these captured values, not the live properties.
                capturedTerms = SearchTerms; capturedCategory = SelectedCategory;
                // Virtual categories query everything, and the result is narrowed after the loop.
                var selectedCategory = capturedCategory;
                if (selectedCategory == FavoriteCategoryId || selectedCategory == NewCategoryId)
                {
                    selectedCategory = null;
                }

                items = await _materialDeploymentClient.QueryAsync(_languagesProvider.ActiveLanguage, 
                    SearchTerms, selectedCategory, clientVersion,
                    cancellationToken: cancellationToken);

                // For example, the user has "wo" when the query starts and "wood" when it returns.
                // The check fails and the loop queries again.
                if (capturedTerms == SearchTerms && capturedCategory == SelectedCategory)
                {
                    break;
                }
            }

            // Every returned id is registered with the new-content manager before IsNew is asked
            // about it.
            _newContentItemManager.RegisterNewItems(ContentType.Material,
                items.MaterialItems.Select(m => m.Identifier));
            var newMaterials = new HashSet<MaterialRevisionResponse>(items.MaterialItems.Where(item =>
                _newContentItemManager.IsNew(ContentType.Material, item.Identifier)));
            // Counted over the full result, before any favorites or new filtering.
            NewMaterialCount = newMaterials.Count;

            if (capturedCategory == FavoriteCategoryId)
            {
                items.MaterialItems = items.MaterialItems.Where(item => _favoritesManager.IsFavorite(item.Identifier)).ToList();
            }
            else if (capturedCategory == NewCategoryId)
            {
                items.MaterialItems = newMaterials;
            }

            // Each view model is flagged new by membership in the set built above.
            Materials = items.MaterialItems.Select(item => new MaterialDefinitionViewModel(
                item.Identifier, item.Revision, newMaterials.Contains(item), _favoritesManager)).ToArray();
            Categories = items.CategoryHits.Select(ch => new CategoryViewModel(
                ch.CategoryGuid, ch.Name, ch.NumberOfHits)).ToArray();
            // Comes from the service's unfiltered query, so in a virtual category it can exceed
            // Materials.Count.
            TotalMaterialCount = items.TotalHits;

            // Recomputes the favorites count against the list just set.
            OnFavoritesCountChanged(this, EventArgs.Empty);
        }
        finally
        {
            // Runs even after a failure or cancellation, so loading always ends and the gate is
            // released for the next request.
            IsLoading = false;
            _searchSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Imports a library material as a new material under a unique name instead of overwriting the
    /// target. It returns Failed when the exporter's TryImportMaterial reports false. The package
    /// is disposed before naming and import begin. As in replacement, the confirmation callback is
    /// blocked on from a thread-pool thread.
    /// </summary>
    public async Task<MaterialImportResult> TryImportMaterialAsync(Guid materialDefinitionId, string materialDefinitionName, Func<string, Task<bool>> confirmTextureOverwrite, CancellationToken cancellationToken = default)
    {
        ExchangeableMaterial? exchangableMaterial = null;
        await using (var package = await _materialDeploymentClient.GetMaterialPackageAsync(materialDefinitionId, cancellationToken))
        {
            if (!await Task.Run(() => _exchangeableMaterialExporter.TryImportMaterial(package, s => confirmTextureOverwrite(s).GetAwaiter().GetResult(), out exchangableMaterial), cancellationToken))
            {
                return MaterialImportResult.Failed;
            }
        }

        var materialName = await GetMaterialNameAsync(materialDefinitionName);
        var id = await _materialImporter.ImportMaterialAsync(materialName, exchangableMaterial);
        
        MaterialLibraryImportObserver.OnMaterialImportComplete(new MaterialLibraryImportUserAction(materialDefinitionId));
        return new MaterialImportResult(id, true);
    }

    /// <summary>
    /// Sanitizes the name, then has NameHelper generate candidates with "_" passed in. Each
    /// candidate is accepted only when the importer's validation reports that the name does not
    /// exist yet.
    /// </summary>
    private async Task<string> GetMaterialNameAsync(string materialName)
    {
        var mameDifferentiator = await _materialImporter.SanitizeNameAsync(materialName);

        return await NameHelper.GenerateUniqueNameAsync(mameDifferentiator, async suggestedName =>
        {
            var validationResult = await _materialImporter.ValidateMaterialNameAsync(suggestedName);
            
            return !validationResult.NameExists;
        }, "_");
    }

    /// <summary>
    /// Reverts a preview in the renderer unless replacement has begun, because from Applying onward
    /// the target is meant to keep the library material.
    /// </summary>
    public void Dispose()
    {
        if (ReplacingMaterialState is not (ReplacingMaterialStates.Applying or ReplacingMaterialStates.Applied))
        {
            RemovePreview();
        }
    }
}
