/*
 * Imports a site context (terrain elevation, 3D geometry and streets) for the renderer's active
 * document and stores its configuration and data in that document. It also runs an edit mode in
 * which the user moves or rotates the site context before applying or discarding the change. An
 * import runs download, then 3D build, then scene load, then hiding of overlapping items, then
 * storage, then a refresh of LoadedMetaData. Edit mode starts with
 * EnterTransformationEditModeAsync, which subscribes to renderer group-translation events; a
 * nested observer turns each drag into a pending transformation. ApplyTransformationChangesAsync
 * or DiscardTransformationChangesAsync then ends the mode. The state shared across these steps is
 * PendingTransformation, ActiveTool and the IsImporting and IsEditModeEnabled flags of the
 * injected SiteContextState.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Eltador.Cad.Documents;
using Eltador.Logging;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.Elevation;
using Eltador.SiteContext.OpenStreetMap;
using GlmSharp;
using BoundingBox = Eltador.RendererApi.BoundingBox;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Public state changes go through SetProperty, so bound views get change notifications;
/// PendingTransformation is the exception and only notifies through
/// HasPendingTransformationChanges.
/// </summary>
public sealed class SiteContextController : ObservableObject, ISiteContextController
{
    private readonly SiteContextDownloader _siteContextDownloader;
    private readonly ISiteContextStorage _siteContextStorage;
    private readonly Func<EltadorScene> _getScene;
    private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
    private readonly IEltadorInstance _eltadorInstance;
    private readonly SiteContextState _siteContextState;
    private readonly IModelLocationDataProvider _modelLocationDataProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// Created anew on each import from that import's elevation and bounding box, and used only
    /// inside ImportSiteContextAsync.
    /// </summary>
    private SiteContextBuilder? _siteContextBuilder;
    /// <summary>
    /// Distinct metadata of the last loaded site context; null after RemoveSiteContextAsync.
    /// </summary>
    private IReadOnlyCollection<SiteContextMetaData>? _loadedMetaData;
    private SiteContextInteractionTool _activeTool;
    private bool _isTranslating;
    /// <summary>
    /// Null while no uncommitted edit exists; set by the translation observer or
    /// SetPendingTransformation and cleared by LeaveEditMode.
    /// </summary>
    private mat4? _pendingTransformation;
    private GroupTranslationDirection _translationDirection;
    /// <summary>
    /// Bottom-centre of the placeholder group's bounding box, computed on entering edit mode and
    /// used as the rotation marker position.
    /// </summary>
    private vec3 _cadModelPivot;

    /// <summary>
    /// Carries the full site-context matrix computed from a renderer drag, so UI controls can show
    /// the renderer's value.
    /// </summary>
    public event EventHandler<mat4>? PendingTransformationChangedByRenderer;

    public IReadOnlyCollection<SiteContextMetaData>? LoadedMetaData
    {
        get => _loadedMetaData;
        private set => SetProperty(ref _loadedMetaData, value);
    }

    public SiteContextInteractionTool ActiveTool
    {
        get => _activeTool;
        private set => SetProperty(ref _activeTool, value);
    }

    public bool IsTranslating
    {
        get => _isTranslating;
        private set => SetProperty(ref _isTranslating, value);
    }

    public bool HasPendingTransformationChanges => PendingTransformation is not null;

    /// <summary>
    /// The setter notifies only when the value switches between null and non-null; replacing one
    /// matrix with another raises nothing.
    /// </summary>
    private mat4? PendingTransformation
    {
        get => _pendingTransformation;
        set
        {
            var old = _pendingTransformation;
            _pendingTransformation = value;
            if (old.HasValue != value.HasValue)
            {
                RaisePropertyChanged(nameof(HasPendingTransformationChanges));
            }
        }
    }

    public GroupTranslationDirection TranslationDirection
    {
        get => _translationDirection;
        set
        {
            // SetProperty has already stored the new value when this passes, so the property keeps
            // it even if no interaction API is available below.
            if (!SetProperty(ref _translationDirection, value))
            {
                return;
            }

            using (var eltadorScope = _eltadorInstance.BeginApiScope())
            {
                if (eltadorScope.TryGetInteractionApi(out var interaction))
                {
                    interaction.SetGroupTranslationDirection(value);
                    _translationDirection = value;
                }
            }
        }
    }

    public vec3 CadModelPivot
    {
        get => _cadModelPivot;
        set => SetProperty(ref _cadModelPivot, value);
    }

    public SiteContextController(
        SiteContextDownloader siteContextDownloader,
        ISiteContextStorage siteContextStorage,
        Func<EltadorScene> getScene,
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        IEltadorInstance eltadorInstance,
        SiteContextState siteContextState,
        IModelLocationDataProvider modelLocationDataProvider,
        ILogger logger)
    {
        _siteContextDownloader = siteContextDownloader;
        _siteContextStorage = siteContextStorage;
        _getScene = getScene;
        _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
        _eltadorInstance = eltadorInstance;
        _siteContextState = siteContextState;
        _modelLocationDataProvider = modelLocationDataProvider;
        _logger = logger;
    }

    /// <summary>
    /// Attached in EnterTransformationEditModeAsync and detached in LeaveEditMode; each drag gets
    /// its own observer instance.
    /// </summary>
    private void OnGroupTranslationStarted(object? sender, GroupTranslationEventArgs e)
    {
        IsTranslating = true;
        e.Subscribe(new GroupTranslationObserver(this));
    }

    /// <summary>
    /// Turns the renderer's stream of drag translations into site-context matrices. The parent's
    /// PendingTransformation stays unchanged until OnCompleted, so each OnNext applies its
    /// translation on top of the transformation that was effective when the drag began.
    /// </summary>
    private class GroupTranslationObserver : IObserver<vec3>
    {
        private readonly SiteContextController _parent;
        private mat4? _pendingTransform;

        public GroupTranslationObserver(SiteContextController siteContextController)
        {
            _parent = siteContextController;
        }

        public void OnCompleted()
        {
            if (_pendingTransform.HasValue)
            {
                // We need to overwrite the PendingTransformation, because the gui controls might change it
                // after we provide it. OnCompleted is the last event we get, so this is the best place.
                _parent.PendingTransformation = _pendingTransform;
                // Raised after the overwrite so listeners receive the value now held by the
                // controller.
                _parent.PendingTransformationChangedByRenderer?.Invoke(this, _parent.PendingTransformation!.Value);
            }

            _parent.IsTranslating = false;
        }

        /// <summary>
        /// A failed drag only clears the translating flag; the last computed matrix is not written
        /// to PendingTransformation.
        /// </summary>
        public void OnError(Exception error)
        {
            _parent.IsTranslating = false;
        }

        public void OnNext(vec3 translation)
        {
            _pendingTransform = _parent.ConvertToSiteContextTransformation(translation);
            _parent.PendingTransformationChangedByRenderer?.Invoke(this, _pendingTransform!.Value);
        }
    }

    /// <summary>
    /// Returns stored parameters for the active document, or default parameters with false when the
    /// document has no site-context configuration.
    /// </summary>
    public bool TryLoadImportParameters(out SiteContextImportParameters importParameters)
    {
        if (_siteContextStorage.SiteContextConfiguration.TryGetStoredData(_rendererActiveDocumentObserver.Source, out var siteContextConfiguration))
        {
            importParameters = siteContextConfiguration.ImportParameters;
            return true;
        }

        importParameters = new SiteContextImportParameters();
        return false;
    }

    /// <summary>
    /// Download and build run inside the inner try so a cancellation there can restore the previous
    /// scene state. The store step retries until the document accepts it, and IsImporting is reset
    /// in the finally block on every exit.
    /// </summary>
    public async Task ImportSiteContextAsync(SiteContextImportParameters importParameters, BoundingBox footprintBounds, IDocumentAccess documentAccess, Progress.IProgressInfo progressInfo, CancellationToken cancellationToken = default)
    {
        var document = documentAccess.Document;
        try
        {
            ElevationData elevation;
            SiteContext3dData[] geometry;
            SiteContextStreetData[] streets;
            mat4 cadModelTransformation;
            try
            {
                // Set inside the try so the outer finally clears it even when the download throws.
                _siteContextState.IsImporting = true;
                var configuration = GetMapImportConfiguration(importParameters);

                // The downloader returns the elevation grid and a flat list of pseudo-3D items;
                // streets are picked out of that list below.
                List<SiteContextPseudo3dData> pseudo3dData;
                (elevation, pseudo3dData) = await _siteContextDownloader.ImportAsync(configuration, progressInfo, cancellationToken);

                // Building happens only once the document is accessible; the wait observes the
                // same cancellation token.
                await documentAccess.WaitForAccessibilityAsync(cancellationToken);

                _siteContextBuilder = new SiteContextBuilder(elevation, configuration.BoundingBox);

                // Runs on the thread pool, and ConfigureAwait(false) lets the rest of the method
                // continue off the caller's context.
                geometry = await Task.Run(() => _siteContextBuilder.Build3dModel(pseudo3dData)).ConfigureAwait(false);
                streets = pseudo3dData.OfType<SiteContextStreetData>().ToArray();

                // Marks the step that follows the build with a fixed progress value of 90 and
                // keeps the existing title.
                progressInfo.SetProgress(90, progressInfo.Title, null);

                // The position is the geographic target converted into site coordinates, at
                // terrain elevation plus the CAD origin elevation.
                dvec3 position = await GetTargetSitePositionAsync(importParameters, elevation);
                vec3 offset = (footprintBounds.Max + footprintBounds.Min) * 0.5f;
                // Subtracts the footprint centre, mapping the renderer axes as x to x and z to
                // negated y, and subtracts the footprint's lowest y as height. Example: footprint
                // Min (0,0,0) and Max (10,4,20) give offset (5,2,10), so the vector subtracted is
                // (5,-10,0).
                position -= new dvec3(offset.x, -offset.z, footprintBounds.Min.y);

                // With GlmSharp's column-vector products, a point is first translated by
                // -position, then rotated about Z by CadModelRotation converted from degrees, and
                // then the identity layer matrix is applied.
                cadModelTransformation = SiteContextLayer.SiteContextIdentityMatrix * mat4.RotateZ((float)Calculator.DegreeToRadian(importParameters.CadModelRotation)) * mat4.Translate(-(vec3)position);

                // Waits again because the document may have become inaccessible during the
                // position lookup.
                await documentAccess.WaitForAccessibilityAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation triggers the reload from the scene document; any other
                // exception leaves the inner block without this restore.
                try
                {
                    _getScene().SiteContext.LoadFromSceneDocument();
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Unable to restore previous site model.", LogLevel.Critical);
                }

                // Rethrown after the restore attempt so callers still see the cancellation; a
                // failing restore is logged and does not replace it.
                throw;
            }

            // A fresh import starts with default visibility and terrain marked as synchronised.
            var siteContextConfiguration = new SiteContextConfiguration
            {
                ImportParameters = importParameters,
                Transformation = cadModelTransformation,
                Visibility = new SiteContextVisibility(),
                TerrainSynchronised = true
            };
            var data = new SiteContextData(geometry, elevation, streets);
            var siteContext = _getScene();
            siteContext.SiteContext.Load(data, siteContextConfiguration);

            // Items that overlap the loaded model become hidden elements, stored by their metadata
            // keys in a new visibility record.
            var overlaps = await siteContext.SiteContext.FindOverlappingItemsAsync(cancellationToken);
            var hiddenElements = overlaps.Select(i => i.MetadataKey);
            siteContextConfiguration = siteContextConfiguration with { Visibility = new SiteContextVisibility { HiddenElements = hiddenElements } };

            await siteContext.SiteContext.UpdateVisibilityAsync(siteContextConfiguration.Visibility);
            progressInfo.SetCancellationTokenSource(null);
            // Retries both stores until neither throws DocumentInaccessibleException, waiting for
            // accessibility each round. A failure between the two stores writes the configuration
            // again on the next round, and cancellation or any other exception ends the loop.
            while (true)
            {
                try
                {
                    await documentAccess.WaitForAccessibilityAsync(cancellationToken);
                    await _siteContextStorage.SiteContextConfiguration.StoreDataAsync(document, siteContextConfiguration);
                    await _siteContextStorage.SiteContextData.StoreDataAsync(document, data);
                    break;
                }
                catch (DocumentInaccessibleException)
                {
                }
            }

            // LoadedMetaData is refreshed only after the data is stored.
            LoadSiteContextData(data);
        }
        finally
        {
            _siteContextState.IsImporting = false;
        }
    }

    /// <summary>
    /// Converts the target at elevation 0 first, so the terrain can be sampled at that point. It
    /// then converts again with the sampled height plus the CAD origin elevation as the final z.
    /// </summary>
    private async Task<dvec3> GetTargetSitePositionAsync(SiteContextImportParameters importParameters, ElevationData elevation)
    {
        dvec3 relativeTargetSitePosition = GetRelativeTargetSitePosition(importParameters);
        double currentElevation = ElevationInterpolator.InterpolateElevation(elevation, relativeTargetSitePosition).z;
        var location = await _modelLocationDataProvider.GetModelLocationDataAsync(true);
        double cadOriginElevation = location.Elevation;
        return GetRelativeTargetSitePosition(importParameters, currentElevation + cadOriginElevation);
    }

    private static dvec3 GetRelativeTargetSitePosition(SiteContextImportParameters importParameters, double elevation = 0)
    {
        // The area centre is the origin of the relative frame and is packed as (longitude,
        // latitude).
        dvec2 reference = new(importParameters.AreaCenter.Longitude, importParameters.AreaCenter.Latitude);
        double latitude = importParameters.CurrentGeoLocation.Latitude;
        double longitude = importParameters.CurrentGeoLocation.Longitude;
        return CoordinateConverter.GeographicToRelativePosition(reference, latitude, longitude, elevation);
    }

    /// <summary>
    /// The download region is the rotated rectangle given by the area centre, size and rotation.
    /// </summary>
    private static MapImportConfiguration GetMapImportConfiguration(SiteContextImportParameters importParameters)
    {
        return new MapImportConfiguration
        {
            BoundingBox = new Eltador.SiteContext.BoundingBox(importParameters.AreaCenter, importParameters.AreaSize, importParameters.AreaRotation),
            GeometrySelection = GetGeometrySelection(importParameters),
            Location = importParameters.CurrentGeoLocation
        };
    }

    /// <summary>
    /// The flags are combined per option, and buildings add both volumes and outlines. With every
    /// option off the result is None.
    /// </summary>
    private static GeometrySelections GetGeometrySelection(SiteContextImportParameters importParameters)
    {
        var geometry = GeometrySelections.None;
        if (importParameters.ImportBuildings)
        {
            geometry |= GeometrySelections.Buildings;
            geometry |= GeometrySelections.BuildingOutlines;
        }

        if (importParameters.ImportStreets)
        {
            geometry |= GeometrySelections.Streets;
        }

        if (importParameters.ImportTopography)
        {
            geometry |= GeometrySelections.Topography;
        }

        return geometry;
    }

    /// <summary>
    /// Collects the metadata of all geometry plus that of the first terrain segment; Distinct
    /// removes duplicates by the metadata type's equality.
    /// </summary>
    private void LoadSiteContextData(SiteContextData data)
    {
        List<SiteContextMetaData> allMetaData = new(data.Geometry.Select(g => g.MetaData));

        if (data.TerrainSegments.Any())
        {
            allMetaData.Add(data.TerrainSegments[0].MetaData);
        }

        LoadedMetaData = [.. allMetaData.Distinct()];
    }

    /// <summary>
    /// Deletes the stored data before the configuration, then clears the scene and the loaded
    /// metadata.
    /// </summary>
    public async Task RemoveSiteContextAsync()
    {
        await _siteContextStorage.SiteContextData.DeleteDataAsync(_rendererActiveDocumentObserver.Source);
        await _siteContextStorage.SiteContextConfiguration.DeleteDataAsync(_rendererActiveDocumentObserver.Source);
        ResetLoadedSiteContextData();
    }

    private void ResetLoadedSiteContextData()
    {
        _getScene().SiteContext.Clear();
        LoadedMetaData = null;
    }

    /// <summary>
    /// Falls back to a default visibility when the active document has no configuration.
    /// </summary>
    public SiteContextVisibility LoadVisibility()
    {
        SiteContextVisibility? visibility = null;
        if (_siteContextStorage.SiteContextConfiguration.TryGetStoredData(_rendererActiveDocumentObserver.Source, out var siteContextConfiguration))
        {
            visibility = siteContextConfiguration.Visibility;
        }

        return visibility ?? new SiteContextVisibility();
    }

    /// <summary>
    /// Without a stored configuration nothing is written and the call completes silently.
    /// </summary>
    public async Task SaveVisibilityAsync(SiteContextVisibility visibility, bool terrainSynchronised)
    {
        var document = _rendererActiveDocumentObserver.Source;
        if (_siteContextStorage.SiteContextConfiguration.TryGetStoredData(document, out var siteContextConfiguration))
        {
            siteContextConfiguration = siteContextConfiguration with { Visibility = visibility, TerrainSynchronised = terrainSynchronised };
            await _siteContextStorage.SiteContextConfiguration.StoreDataAsync(document, siteContextConfiguration);
        }
    }

    /// <summary>
    /// Unlike SaveVisibilityAsync, a missing configuration here throws InvalidOperationException.
    /// </summary>
    private async Task SaveSiteContextTransformationAsync(mat4 transformation)
    {
        var document = _rendererActiveDocumentObserver.Source;
        if (!_siteContextStorage.SiteContextConfiguration.UnsafeTryGetStoredData(document, out var configuration))
        {
            throw new InvalidOperationException("Embedded object doesn't exist.");
        }

        await _siteContextStorage.SiteContextConfiguration.StoreDataAsync(document, configuration with { Transformation = transformation });
    }

    /// <summary>
    /// The lookup and segment replacement run on the thread pool, so the InvalidOperationException
    /// for missing data surfaces at the await. The incoming segments are enumerated inside that
    /// task.
    /// </summary>
    public async Task SaveTerrainAsync(IEnumerable<SiteContextTerrainSegment> terrainSegments)
    {
        var activeDocument = _rendererActiveDocumentObserver.Source;

        SiteContextData? data = null;
        await Task.Run(() =>
        {
            if (!_siteContextStorage.SiteContextData.UnsafeTryGetStoredData(activeDocument, out var siteContextData))
            {
                throw new InvalidOperationException("No Site Context Data found to update");
            }

            var transformedModel = siteContextData;
            transformedModel.TerrainSegments = [.. terrainSegments];

            data = transformedModel;
        });

        await _siteContextStorage.SiteContextData.StoreDataAsync(activeDocument, data!.Value);
    }

    /// <summary>
    /// ActiveTool is set to Transformation before SwitchTool runs, so SwitchTool does not treat the
    /// start as a switch away from rotation. If anything throws, the edit flag is reset, the active
    /// tool is deactivated and the exception is rethrown.
    /// </summary>
    public async Task EnterTransformationEditModeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _siteContextState.IsEditModeEnabled = true;
            ActiveTool = SiteContextInteractionTool.Transformation;
            var scene = _getScene();
            if (scene is not null)
            {
                scene.SiteContext.IsTransformationToolActive = true;
                scene.GroupTranslationStarted += OnGroupTranslationStarted;
            }

            SwitchTool(SiteContextInteractionTool.Transformation);
            CadModelPivot = await GetCadModelPivotAsync();
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
            _siteContextState.IsEditModeEnabled = false;
            DeactivateTool();
            throw;
        }
    }

    /// <summary>
    /// Clears the pending transformation, ends the active tool and unsubscribes from translation
    /// events. A non-null argument becomes the scene's world transform. On failure the edit flag is
    /// set back to true before the exception is rethrown.
    /// </summary>
    private void LeaveEditMode(mat4? updatedTransformation = null)
    {
        try
        {
            _siteContextState.IsEditModeEnabled = false;
            PendingTransformation = null;
            DeactivateTool();
            var scene = _getScene();
            if (scene is not null)
            {
                var siteContext = scene.SiteContext;
                siteContext.IsTransformationToolActive = false;
                scene.GroupTranslationStarted -= OnGroupTranslationStarted;

                if (updatedTransformation is not null)
                {
                    siteContext.WorldTransform = updatedTransformation.Value;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
            _siteContextState.IsEditModeEnabled = true;
            throw;
        }
    }

    /// <summary>
    /// Returns false without change when edit mode is off or the requested tool is already active.
    /// </summary>
    public bool TrySwitchTool(SiteContextInteractionTool tool)
    {
        if (_siteContextState.IsEditModeEnabled is false || ActiveTool == tool)
        {
            return false;
        }

        SwitchTool(tool);

        return true;
    }

    /// <summary>
    /// Leaves the other tool's mode before entering the new one. ActiveTool changes only after
    /// success, and any tool value other than Transformation or Rotation throws
    /// NotImplementedException.
    /// </summary>
    private void SwitchTool(SiteContextInteractionTool tool)
    {
        switch (tool)
        {
            case SiteContextInteractionTool.Transformation:
                if (ActiveTool == SiteContextInteractionTool.Rotation)
                {
                    LeaveRotationMode();
                }

                _getScene().SiteContext.EnterPlaceholderGroupTransformation();
                break;
            case SiteContextInteractionTool.Rotation:
                if (ActiveTool == SiteContextInteractionTool.Transformation)
                {
                    _getScene().SiteContext.LeavePlaceholderGroupTransformation();
                }

                EnterRotationMode();
                break;
            default:
                throw new NotImplementedException();
        }

        ActiveTool = tool;
    }

    /// <summary>
    /// Leaves whichever mode is active and then sets ActiveTool to None; None needs no cleanup.
    /// </summary>
    private void DeactivateTool()
    {
        switch (ActiveTool)
        {
            case SiteContextInteractionTool.Transformation:
                _getScene().SiteContext.LeavePlaceholderGroupTransformation();
                break;
            case SiteContextInteractionTool.Rotation:
                LeaveRotationMode();
                break;
            case SiteContextInteractionTool.None:
                break;
            default:
                throw new NotImplementedException();
        }

        ActiveTool = SiteContextInteractionTool.None;
    }

    /// <summary>
    /// Shows the rotation marker at CadModelPivot, so the pivot must be computed before this runs
    /// for the marker to appear at the model.
    /// </summary>
    private void EnterRotationMode()
    {
        try
        {
            using var eltadorScope = _eltadorInstance!.BeginApiScope();
            if (eltadorScope.TryGetInteractionApi(out var interaction))
            {
                interaction.ShowGroupRotationMarker(CadModelPivot);
            }
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
            throw;
        }
    }

    /// <summary>
    /// Does nothing when the interaction API is unavailable.
    /// </summary>
    private void LeaveRotationMode()
    {
        using var eltadorScope = _eltadorInstance!.BeginApiScope();
        if (eltadorScope.TryGetInteractionApi(out var interaction))
        {
            interaction.HideGroupRotationMarker();
        }
    }

    /// <summary>
    /// Multiplying the translation on the left applies it to a point after the effective
    /// transformation.
    /// </summary>
    private mat4 ConvertToSiteContextTransformation(vec3 translation)
    {
        return mat4.Translate(translation) * GetEffectiveTransformation();
    }

    /// <summary>
    /// Asks the renderer to cancel the drag, then sends listeners the controller's pending
    /// transformation, which the drag observer overwrites only in OnCompleted.
    /// </summary>
    public void CancelOngoingTransformationOperation()
    {
        if (IsTranslating)
        {
            using var eltadorScope = _eltadorInstance.BeginApiScope();
            if (eltadorScope.TryGetInteractionApi(out var interaction))
            {
                interaction.CancelGroupTranslation();
            }

            PendingTransformationChangedByRenderer?.Invoke(this, PendingTransformation!.Value);
        }
    }

    /// <summary>
    /// The pending edit takes precedence; without one the scene's committed world transform is
    /// returned.
    /// </summary>
    public mat4 GetEffectiveTransformation() => PendingTransformation ?? _getScene().SiteContext.WorldTransform;

    /// <summary>
    /// The given matrix is multiplied on the right by the layer identity matrix, and the
    /// placeholder is updated so the renderer shows the edit before it is applied.
    /// </summary>
    public void SetPendingTransformation(mat4 transformation)
    {
        PendingTransformation = transformation * SiteContextLayer.SiteContextIdentityMatrix;
        _getScene().SiteContext.UpdateSiteContextPlaceholderTransformation(PendingTransformation.Value);
    }

    /// <summary>
    /// Saves the pending transformation first, then leaves edit mode with it as the new world
    /// transform.
    /// </summary>
    public async Task ApplyTransformationChangesAsync()
    {
        if (!PendingTransformation.HasValue)
        {
            throw new InvalidOperationException("There are no pending changes that can be applied.");
        }

        await SaveSiteContextTransformationAsync(PendingTransformation!.Value);
        // The lambda reads PendingTransformation when it calls LeaveEditMode, and the argument is
        // passed before LeaveEditMode clears it.
        await Task.Run(() => LeaveEditMode(PendingTransformation));
    }

    public Task DiscardTransformationChangesAsync()
    {
        // Leaves edit mode without a transformation, so the world transform stays unchanged and
        // the pending value is dropped.
        return Task.Run(() => LeaveEditMode());
    }

    public async Task<vec3> GetCadModelPivotAsync()
    {
        // To get the pivot, we need only the x,z coordinates, which is the center, and not the rotated top-left or bottom-right!
        BoundingBox box = await _getScene().SiteContext.GetPlaceHolderGroupBoundingBoxAsync().ConfigureAwait(false);
        // Example: Min (0,0,0) and Max (10,3,20) give the midpoint (5,1.5,10), so the pivot
        // returned is (5,0,10).
        var tempPivot = vec3.Mix(box.Min, box.Max, 0.5f);
        return new(tempPivot.x, box.Min.y, tempPivot.z);
    }

    [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "Looks silly otherwise.")]
    private sealed class CadModelOutlines : ICadModelOutlines
    {
        private readonly List<List<dvec2>> _inner;

        public CadModelOutlines(IReadOnlyList<IReadOnlyList<dvec2>>? outlines = null)
        {
            _inner = outlines is null
                ? []
                : outlines.Select(o => o.ToList()).ToList();
        }

        public IReadOnlyList<dvec2> this[int index] => _inner[index];

        public int Count => _inner.Count;

        public BoundingBox Bounds { get; init; }

        public IEnumerator<IReadOnlyList<dvec2>> GetEnumerator() => _inner.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _inner.GetEnumerator();
    }

    /// <summary>
    /// Returns empty outlines when the footprint API is unavailable or returns no paths, and copies
    /// each vertex's x and y into a dvec2. Exceptions other than cancellation are logged and
    /// rethrown.
    /// </summary>
    public async Task<ICadModelOutlines> LoadModelOutlinesAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var eltadorScope = _eltadorInstance.BeginApiScope();
            if (eltadorScope.TryGetFootprintImageApi(out var footprintApi))
            {
                var footprintPaths = await footprintApi.RequestFootprintPaths(cancellationToken);

                return footprintPaths is not null
                    ? new CadModelOutlines(footprintPaths.Paths.Select(p => (IReadOnlyList<dvec2>)p.Select(v => new dvec2(v.x, v.y)).ToList()).ToList()) { Bounds = footprintPaths.FootprintBounds }
                    : new CadModelOutlines();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogException(ex);
            throw;
        }

        return new CadModelOutlines();
    }
}
