/*
 * Mirrors the scene's site context layer for a panel: it turns the layer's street, building,
 * landmark and terrain items into metadata views, and groups buildings under their streets for
 * listing and search. Selection, hover highlights and hidden state are each kept in a hash set for
 * lookups plus an observable collection for binding, and are synced both ways with the scene's
 * selected and hovered items. Visibility edits build new SiteContextVisibility records and start
 * an async scene update, whose task is kept so SaveVisibilityAsync can await it before saving.
 * Translation and rotation fields feed a pending transformation in the controller. Renderer-driven
 * matrix changes are decomposed back into those fields under the _updatingTransformationInternally
 * guard, so they are not pushed back again. When the controller reports new loaded metadata, every
 * view, lookup and set is rebuilt on the dispatcher.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Timers;
using Eltador.Cad.ExportedWorld;
using Eltador.Collections;
using Eltador.Comparers;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Localization;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using GlmSharp;
using Localization = Eltador.Localization;
using Timer = System.Timers.Timer;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Dispose detaches the CAD selection adapter, stops the rotation timer and removes the one strong
/// subscription to the controller's renderer event; the other subscriptions made in the constructor
/// go through the weak-event helpers.
/// </summary>
public class SiteContextPanelViewModel : ObservableObject, IDisposable
{
    #region Fields

    private readonly ISiteContextController _siteContextController;
    private readonly ILanguagesProvider _languagesProvider;
    private readonly SiteContextState _siteContextState;
    private readonly IEltadorInstance _instance;
    private readonly EltadorScene _scene;
    private readonly ILogger _logger;

    private readonly AlphaNumericalComparer _alphaNumericComparer;
    private readonly IDispatcher _dispatcher;
    private readonly IEltadorKeyboard _keyboard;
    /// <summary>
    /// Backing store for Selection; it is changed only together with _selectionSet, so the set
    /// answers membership checks and the collection raises change notifications.
    /// </summary>
    private readonly ObservableCollection<IMetadataView> _writeableSelection = new();
    /// <summary>
    /// Backing store for Highlighted; it is changed only together with _highlightSet.
    /// </summary>
    private readonly ObservableCollection<IMetadataView> _writeableHighlighted = new();

    /// <summary>
    /// Maps whatever source object called RegisterInheritedHighlights to the views it listed, so
    /// ClearInheritedHighlights can remove exactly those items from the scene's hovered items.
    /// </summary>
    private readonly Dictionary<object, IMetadataView[]> _inheritedHighlightsBySource = new();
    private readonly HashSet<IMetadataView> _selectionSet = new();
    /// <summary>
    /// Feeds CanHideSelection: selection changes add and remove views here together with
    /// _selectionSet, Hide drops element views from it, and Show adds back any view it takes out of
    /// _hiddenSet.
    /// </summary>
    private readonly HashSet<IMetadataView> _notPreservedSelectionSet = new();
    private readonly HashSet<IMetadataView> _highlightSet = new();
    /// <summary>
    /// Views shown as hidden; UpdateInternalVisibilityState and Hide only add to it, while Show,
    /// ResetVisibility and UpdateMetadataCollections remove from it.
    /// </summary>
    private readonly HashSet<IMetadataView> _hiddenSet = new();

    /// <summary>
    /// Set by every visibility edit; cleared only by a successful SaveVisibilityAsync or by
    /// RevertVisibility.
    /// </summary>
    private bool _hasUnsavedVisibilityChanges;
    /// <summary>
    /// Set when the scene reports a terrain edit; cleared when the scene reports a site context
    /// change or after the terrain has been saved.
    /// </summary>
    private bool _unsavedTerrainEdits;
    /// <summary>
    /// Debounce timer for rotation input; Dispose nulls it, which is why every use is null-checked
    /// or null-forgiven.
    /// </summary>
    private Timer? _siteContextTransformationUpdateTimer;
    private string _searchQuery;
    /// <summary>
    /// Task of the most recent UpdateVisibilityAsync call; each edit replaces it. It starts
    /// completed so a save before any edit has nothing to wait for.
    /// </summary>
    private Task _visibilityUpdate = Task.CompletedTask;
    private IReadOnlyList<IGrouping<IMetadataView, MetadataView<BuildingItem>>> _buildingsSearch;
    private IReadOnlyList<MetadataView<StreetItem>> _streetSearch;
    private IReadOnlyList<MetadataView<BuildingItem>> _buildings;
    /// <summary>
    /// Parent for buildings that have no street; it is always compared by reference, never by name.
    /// </summary>
    private MetadataView<StreetItem>? _unknownBuildingsGroup;
    /// <summary>
    /// Keyed by the Parent of each building view, so it holds exactly the groups that have at least
    /// one building. It is also used to tell building-group views apart from ordinary street views.
    /// </summary>
    private IReadOnlyDictionary<IMetadataView, IEnumerable<MetadataView<BuildingItem>>>? _buildingGroupsLookup;
    private IReadOnlyList<MetadataView<StreetItem>>? _buildingGroups;
    private IReadOnlyList<MetadataView<StreetItem>> _streets;
    private bool _isNativeSiteHighlighted;
    private bool _isNativeSiteSelected;
    private IReadOnlyList<MetadataView<LandmarkItem>> _landmarks;
    private MetadataView<TerrainItem>? _topography;

    /// <summary>
    /// The four transform fields mirror the pending transformation; values decomposed from a matrix
    /// are rounded to three decimals before they land here.
    /// </summary>
    private float _xTranslateValue;
    private float _yTranslateValue;
    private float _zTranslateValue;
    private float _rotationValue;
    /// <summary>
    /// True while fields are written from a matrix, so the setters neither push the values back to
    /// the controller nor start the rotation timer.
    /// </summary>
    private bool _updatingTransformationInternally;
    private bool _isMovingInVerticalAxis;
    private bool _isDisposed;
    /// <summary>
    /// Built in UpdateMetadataCollections from street, building, landmark and terrain views;
    /// building-group views are not in either lookup.
    /// </summary>
    private IReadOnlyDictionary<SiteContextMetaData, IMetadataView> _metadataLookup;
    /// <summary>
    /// Translates scene items from the scene's selection and hover events into their views.
    /// </summary>
    private IReadOnlyDictionary<SceneItem, IMetadataView> _sceneItemLookup;

    #endregion

    #region Constructors

    public SiteContextPanelViewModel(ISiteContextController siteContextController, ILanguagesProvider languagesProvider, SiteContextState siteContextState, IEltadorInstance instance, EltadorScene scene, IDispatcher dispatcher, IEltadorKeyboard keyboard, ILogger logger)
    {
        _siteContextController = siteContextController;
        _languagesProvider = languagesProvider;
        _siteContextState = siteContextState;
        _instance = instance;
        _scene = scene;
        _keyboard = keyboard;
        _logger = logger;
        // The comparer captures the language that is active at construction and is used for every
        // later building sort.
        _alphaNumericComparer = new AlphaNumericalComparer(languagesProvider.ActiveLanguage, true);
        _dispatcher = dispatcher;

        // Consumers get read-only wrappers; all writes go through the writable collections
        // together with their hash sets.
        Selection = new Collections.ReadOnlyObservableCollection<IMetadataView>(_writeableSelection);
        Highlighted = new Collections.ReadOnlyObservableCollection<IMetadataView>(_writeableHighlighted);

        // This is a strong subscription, so it must be removed in Dispose.
        _siteContextController.PendingTransformationChangedByRenderer += OnPendingTransformationChangedByRenderer;
        PropertyChangedWeakEventManager.AddHandler(_siteContextController, SiteContextController_OnPropertyChanged, this);
        // Only changes of IsEditModeEnabled on the state object reach this handler.
        PropertyChangedWeakEventManager.AddHandler(_siteContextState, SiteContextState_OnIsEditModeEnabledChanged, this, nameof(SiteContextState.IsEditModeEnabled));

        // The views and lookups are built before the scene's selection and hover handlers below
        // are attached, because those handlers resolve items through _sceneItemLookup.
        UpdateMetadataCollections();

        // Fires 0.5 s after rotation input; the tick handler stops it each time, so each start
        // results in one rotation update. System.Timers.Timer raises Elapsed on a thread-pool
        // thread.
        _siteContextTransformationUpdateTimer = new Timer(TimeSpan.FromSeconds(0.5).TotalMilliseconds);
        _siteContextTransformationUpdateTimer.Elapsed += SiteContextTransformationUpdateTimer_OnTick;

        _scene.SiteContext.SelectedItemsChanged += WeakEventHandler.Build<NotifyCollectionChangedEventArgs>(SiteContextLayer_SelectedItemsChanged, this, h => _scene.SiteContext.SelectedItemsChanged -= h);
        _scene.SiteContext.HoveredItemsChanged += WeakEventHandler.Build<NotifyCollectionChangedEventArgs>(SiteContextLayer_HoveredItemsChanged, this, h => _scene.SiteContext.HoveredItemsChanged -= h);

        // The terrain-edit flag decides whether SaveVisibilityAsync also saves terrain segments.
        _scene.SiteContext.TerrainEdited += WeakEventHandler.Build<EventArgs>((_, _) => _unsavedTerrainEdits = true, this, h => _scene.SiteContext.TerrainEdited -= h);
        _scene.SiteContext.SiteContextChanged += WeakEventHandler.Build<EventArgs>((_, _) => _unsavedTerrainEdits = false, this, h => _scene.SiteContext.SiteContextChanged -= h);

        // The CAD world asks this adapter whether native geometry is interactive, hovered or
        // selected, and forwards mouse interactions on it to OnRendererAssetMouseInteraction.
        _scene.CadWorld.SelectionAdapter = new NativeSiteSelectionAdapter(this);
        // Any change of the layer's Visibility property raises ItemVisibilityChanged and refreshes
        // IsNativeSiteHidden.
        PropertyChangedWeakEventManager.AddHandler(_scene.SiteContext, (_, _) => OnSiteContextVisibilityChanged(), this, nameof(_scene.SiteContext.Visibility));
    }

    #endregion

    #region Properties

    /// <summary>
    /// Raised from OnSiteContextVisibilityChanged so item views can re-read their hidden state.
    /// </summary>
    public event EventHandler? ItemVisibilityChanged;

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // The search runs only when the text actually changes.
            if (SetProperty(ref _searchQuery, value))
            {
                ApplyQuery();
            }
        }
    }

    public IReadOnlyList<IGrouping<IMetadataView, MetadataView<BuildingItem>>> BuildingSearch
    {
        get => _buildingsSearch;
        set => SetProperty(ref _buildingsSearch, value);
    }

    public IReadOnlyList<MetadataView<StreetItem>> StreetSearch
    {
        get => _streetSearch;
        set => SetProperty(ref _streetSearch, value);
    }

    public Collections.IReadOnlyObservableCollection<IMetadataView> Selection { get; }
    public Collections.IReadOnlyObservableCollection<IMetadataView> Highlighted { get; }

    public bool AnySiteContextElementVisualized => _scene.SiteContext.IsAnySiteContextElementVisible;
    public bool IsSiteContextLoaded => _scene.SiteContext.Items.Any();
    public bool IsEditModeEnabled => _siteContextState.IsEditModeEnabled;

    public GroupTranslationDirection TranslationDirection
    {
        get => _siteContextController.TranslationDirection;
        set => _siteContextController.TranslationDirection = value;
    }

    public bool IsTranslating => _siteContextController.IsTranslating;

    public bool HasPendingChanges => _siteContextController.HasPendingTransformationChanges;
    public bool HasUnsavedVisibilityChanges => _hasUnsavedVisibilityChanges;

    public IReadOnlyList<MetadataView<BuildingItem>> Buildings
    {
        get => _buildings;
        private set
        {
            if (SetProperty(ref _buildings, value))
            {
                // GroupBy keeps the order in which keys first appear, so the groups follow the
                // sorted order of Buildings, with the unknown-street group last. A null list
                // yields null groups.
                BuildingsGroupedByStreet = value?.GroupBy(v => v.Parent).ToArray();
                RaisePropertyChanged(nameof(BuildingsGroupedByStreet));
            }
        }
    }

    public IReadOnlyList<IGrouping<IMetadataView, MetadataView<BuildingItem>>> BuildingsGroupedByStreet { get; private set; } = null!;

    public bool AreBuildingsHidden
    {
        get => _scene.SiteContext.Visibility.AreBuildingsHidden;
        // The getters of the category flags read the scene's current visibility, so the setters
        // build a modified copy with a record with-expression instead of storing a field.
        set => ApplyPropertyVisibilityChanges(v => v with { AreBuildingsHidden = value });
    }

    public IReadOnlyList<MetadataView<StreetItem>>? BuildingGroups
    {
        get => _buildingGroups;
        private set => SetProperty(ref _buildingGroups, value);
    }

    public IReadOnlyList<MetadataView<StreetItem>> Streets
    {
        get => _streets;
        private set => SetProperty(ref _streets, value);
    }

    public bool AreStreetsHidden
    {
        get => _scene.SiteContext.Visibility.AreStreetsHidden;
        set => ApplyPropertyVisibilityChanges(v => v with { AreStreetsHidden = value });
    }

    public bool IsNativeSiteHidden
    {
        get => _scene.SiteContext.Visibility.IsNativeSiteHidden;
        set
        {
            // Nothing is done when the value is unchanged, so the flag is not set needlessly.
            if (_scene.SiteContext.Visibility.IsNativeSiteHidden != value)
            {
                // The hover highlight is dropped first so hidden native geometry is not left
                // highlighted.
                IsNativeSiteHighlighted = false;

                _visibilityUpdate = _scene.SiteContext.UpdateVisibilityAsync(_scene.SiteContext.Visibility with { IsNativeSiteHidden = value });
                _hasUnsavedVisibilityChanges = true;

                RaisePropertyChanged();
            }
        }
    }

    public bool IsNativeSiteHighlighted
    {
        get => _isNativeSiteHighlighted;
        set
        {
            // When the flag changes, the native CAD items refresh their effect; the selection
            // adapter reads this flag.
            if (SetProperty(ref _isNativeSiteHighlighted, value))
            {
                OnNativeSiteEffectChanged();
            }
        }
    }

    public bool IsNativeSiteSelected
    {
        get => _isNativeSiteSelected;
        set
        {
            // Same refresh as for highlighting; the adapter's IsSelected reads this flag.
            if (SetProperty(ref _isNativeSiteSelected, value))
            {
                OnNativeSiteEffectChanged();
            }
        }
    }


    public IReadOnlyList<MetadataView<LandmarkItem>>? Landmarks
    {
        get => _landmarks;
        private set => SetProperty(ref _landmarks, value);
    }

    public bool AreLandmarksHidden
    {
        get => _scene.SiteContext.Visibility.AreLandmarksHidden;
        set => ApplyPropertyVisibilityChanges(v => v with { AreLandmarksHidden = value });
    }

    public MetadataView<TerrainItem>? Topography
    {
        get => _topography;
        private set => SetProperty(ref _topography, value);
    }

    public bool IsEverythingHidden
    {
        get => _scene.SiteContext.Visibility.IsEverythingHidden;
        set => ApplyPropertyVisibilityChanges(v => v with { IsEverythingHidden = value });
    }

    public float XTranslateValue
    {
        get => _xTranslateValue;
        set => UpdateSiteContextTransformationValue(ref _xTranslateValue, value);
    }

    public float YTranslateValue
    {
        get => _yTranslateValue;
        set => UpdateSiteContextTransformationValue(ref _yTranslateValue, value);
    }

    public float ZTranslateValue
    {
        get => _zTranslateValue;
        set => UpdateSiteContextTransformationValue(ref _zTranslateValue, value);
    }

    public float RotationValue
    {
        get => _rotationValue;
        set
        {
            // Rotation is not pushed at once: the timer defers it and UpdateSiteContextRotation
            // applies it around the pivot when the timer elapses.
            if (SetProperty(ref _rotationValue, value) && !_updatingTransformationInternally)
            {
                _siteContextTransformationUpdateTimer!.Start();
            }
        }
    }

    /// <summary>
    /// Shared setter for X, Y and Z. CallerMemberName supplies the calling property's name for the
    /// change notification, and a change made by the user pushes the new translation, together with
    /// the current rotation, to the controller.
    /// </summary>
    private void UpdateSiteContextTransformationValue(ref float propertyVariable, float value, [CallerMemberName] string? propertyName = null)
    {
        if (SetProperty(ref propertyVariable, value, propertyName) && !_updatingTransformationInternally)
        {
            Task.Run(UpdateSiteContextTranslation); // NOTE: We don't await the task, because we use a background thread to apply the values and don't want concurrency issues.
        }
    }

    public bool IsMovingInVerticalAxis
    {
        get => _isMovingInVerticalAxis;
        set => SetProperty(ref _isMovingInVerticalAxis, value);
    }

    public SiteContextInteractionTool ActiveTool
    {
        get => _siteContextController.ActiveTool;
        set
        {
            if (_siteContextController.ActiveTool != value)
            {
                // When the user leaves the translate tool while a rotation is still waiting on the
                // timer, the timer is stopped and the rotation is applied at once, so it is not
                // lost.
                if (_siteContextController.ActiveTool == SiteContextInteractionTool.Translate)
                {
                    if (_siteContextTransformationUpdateTimer?.Enabled ?? false)
                    {
                        _siteContextTransformationUpdateTimer?.Stop();
                        SiteContextTransformationUpdateTimer_OnTick(this, EventArgs.Empty);
                    }
                }
            }

            // The controller may refuse the switch; a change is only announced when it accepts.
            // Any pending rotation has already been flushed either way.
            if (_siteContextController.TrySwitchTool(value))
            {
                RaisePropertyChanged();
            }
        }
    }

    #endregion

    #region Selection

    /// <summary>
    /// Mirrors the scene's hover changes into the highlight set. Only Add and Remove are handled,
    /// and each uses the first item of the event; other actions leave the highlights unchanged.
    /// </summary>
    private void SiteContextLayer_HoveredItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        try
        {
            var newHighlights = e.NewItems?.OfType<SceneItem>().ToArray();
            var outdatedHighlights = e.OldItems?.OfType<SceneItem>().ToArray();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    // The dictionary indexer throws for a scene item without a view; the catch
                    // below logs that instead of letting it escape the event.
                    IMetadataView view = _sceneItemLookup[newHighlights![0]];
                    if (!_highlightSet.Contains(view))
                    {
                        if (_highlightSet.Add(view))
                        {
                            _writeableHighlighted.Add(view);
                        }
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    IMetadataView view = _sceneItemLookup[outdatedHighlights![0]];
                    if (_highlightSet.Contains(view))
                    {
                        if (_highlightSet.Remove(view))
                        {
                            _writeableHighlighted.Remove(view);
                        }
                    }

                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    /// <summary>
    /// Mirrors the scene's selection into the local sets. Views the scene already reports are
    /// skipped because HashSet.Add returns false, so a change that started in Select does not add
    /// the view twice.
    /// </summary>
    private void SiteContextLayer_SelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        try
        {
            var newItems = e.NewItems?.OfType<SceneItem>().ToArray();
            var oldItems = e.OldItems?.OfType<SceneItem>().ToArray();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    var view = _sceneItemLookup[newItems[0]];
                    if (_selectionSet.Add(view))
                    {
                        _writeableSelection.Add(view);
                        _notPreservedSelectionSet.Add(view);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    var view = _sceneItemLookup[oldItems[0]];
                    if (_selectionSet.Remove(view))
                    {
                        _writeableSelection.Remove(view);
                        _notPreservedSelectionSet.Remove(view);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Replace:
                {
                    // Replace walks the whole lookup and keeps the entries whose scene item is
                    // among the old items, then does the same for the new items.
                    foreach (var view in _sceneItemLookup.Where(kvp => oldItems.Contains(kvp.Key)).Select(kvp => kvp.Value))
                    {
                        if (_selectionSet.Remove(view))
                        {
                            _writeableSelection.Remove(view);
                            _notPreservedSelectionSet.Remove(view);
                        }
                    }

                    foreach (var view in _sceneItemLookup.Where(kvp => newItems.Contains(kvp.Key)).Select(kvp => kvp.Value))
                    {
                        if (_selectionSet.Add(view))
                        {
                            _writeableSelection.Add(view);
                            _notPreservedSelectionSet.Add(view);
                        }
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Reset:
                {
                    // Reset clears all three selection stores together so they stay in step.
                    _selectionSet.Clear();
                    _writeableSelection.Clear();
                    _notPreservedSelectionSet.Clear();
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    #endregion

    #region Query

    private void ApplyQuery()
    {
        // An empty query returns early, so BuildingSearch and StreetSearch keep whatever they last
        // held.
        if (string.IsNullOrEmpty(SearchQuery))
        {
            return;
        }

        BuildingSearch = FilterBuildings(SearchQuery);
        StreetSearch = FilterStreets(SearchQuery);
    }

    private static bool SearchMatch(string str, string searchText)
    {
        // Matching is a case-insensitive substring test with invariant rules, and a null string
        // never matches; for example "main" matches "Main Street".
        return str?.Contains(searchText, StringComparison.InvariantCultureIgnoreCase) == true;
    }

    private IReadOnlyList<MetadataView<StreetItem>> FilterStreets(string searchText)
    {
        var result = new List<MetadataView<StreetItem>>();
        // Only named streets are in Streets, so blank-named streets never show up in the results.
        foreach (var street in Streets)
        {
            if (SearchMatch(street.DisplayName, searchText))
            {
                result.Add(street);
            }
        }

        return result;
    }

    /// <summary>
    /// Results are whole street groups, not single buildings. A group is kept when its display name
    /// matches, or when any of its buildings has matching street metadata; break stops after the
    /// first match, so each group is added at most once.
    /// </summary>
    private IReadOnlyList<IGrouping<IMetadataView, MetadataView<BuildingItem>>> FilterBuildings(string searchText)
    {
        var result = new List<IGrouping<IMetadataView, MetadataView<BuildingItem>>>();
        foreach (var buildingStreetGroup in BuildingsGroupedByStreet)
        {
            if (SearchMatch(buildingStreetGroup.Key.DisplayName, searchText))
            {
                result.Add(buildingStreetGroup);
            }
            else
            {
                foreach (var building in buildingStreetGroup)
                {
                    if (SearchMatch(building.Item.MetaData.Street, searchText))
                    {
                        result.Add(buildingStreetGroup);
                        break;
                    }
                }
            }
        }

        return result;
    }

    #endregion

    #region Transformation

    /// <summary>
    /// Renderer-driven changes go through the guarded path so the setters do not send the values
    /// back to the controller.
    /// </summary>
    private void OnPendingTransformationChangedByRenderer(object? sender, mat4 transformation)
    {
        SetTransformationValuesInternally(transformation);
    }

    /// <summary>
    /// try/finally resets the guard even when decomposition throws; otherwise every later user edit
    /// would be ignored.
    /// </summary>
    private void SetTransformationValuesInternally(mat4 transformation)
    {
        _updatingTransformationInternally = true;
        try
        {
            SetTransformationValues(transformation);
        }
        finally
        {
            _updatingTransformationInternally = false;
        }
    }

    /// <summary>
    /// Only the translation part of the decomposition is used; the angle comes from
    /// GetRotationAngle. If no interaction API is available, the fields stay unchanged.
    /// </summary>
    private void SetTransformationValues(mat4 transformation)
    {
        using var scope = _instance.BeginApiScope();
        if (scope.TryGetInteractionApi(out var interactionApi))
        {
            vec3 translation = default, secondComponent = default, thirdComponent = default;
            interactionApi.DecomposeTransformationMatrix(transformation, ref translation, ref secondComponent, ref thirdComponent);
            var rotation = GetRotationAngle(transformation);
            SetTransformationValues(translation, rotation);
        }
    }

    private void SetTransformationValues(vec3 translation, float rotation)
    {
        // Rounds to three decimals, e.g. 12.34567 becomes 12.346; the rotation is not rounded.
        float RoundTransformValue(float transformValue) => (float)Math.Round(transformValue, 3);

        XTranslateValue = RoundTransformValue(translation.x);
        YTranslateValue = RoundTransformValue(translation.y);
        ZTranslateValue = RoundTransformValue(translation.z);

        RotationValue = rotation;
    }

    /// <summary>
    /// Removes the site context identity matrix, turns the unit Y axis with the rest and reads the
    /// heading of the result in the XY plane. UnitY has w = 0, so translation in the matrix does
    /// not affect the angle. Example: a transformed XY of (0, 1) has an angle of 90°, which gives
    /// 90 - 90 = 0.
    /// </summary>
    private static float GetRotationAngle(mat4 transformation)
    {
        var localTransformation = SiteContextLayer.SiteContextIdentityMatrix.Inverse * transformation;
        var axis = vec4.UnitY;
        var transformed = localTransformation * axis;

        // We need to convert from our i x-axis oriented coordinate system into a standard mathemathical coordindate system, where 0 degrees is aligned with the x-axis.
        var angle = 90 - Calculator.RadianToDegree(transformed.xy.Angle);

        return (float)angle.NormalizeDegree();
    }

    /// <summary>
    /// Builds a new pending transformation that turns the site context by RotationValue about the
    /// CAD model pivot instead of the origin. It then reads the effective matrix back, so the
    /// translation fields show the shifted position the rotation produced.
    /// </summary>
    private void UpdateSiteContextRotation()
    {
        using var scope = _instance.BeginApiScope();
        if (!scope.TryGetInteractionApi(out var interactionApi))
        {
            return;
        }

        var transformation = _siteContextController.GetEffectiveTransformation();
        vec3 initialTranslation = default, secondComponent = default, thirdComponent = default;
        interactionApi.DecomposeTransformationMatrix(transformation, ref initialTranslation, ref secondComponent, ref thirdComponent);

        // Calculate the translation to move the geometry into the pivot spot on the origin point
        var pivotSearchTransformation = -(SiteContextLayer.SiteContextIdentityMatrix * transformation.Inverse * new vec4(_siteContextController.CadModelPivot, 1f)).xyz;
        // The Y component is dropped so the pivot shift stays horizontal, which matches a rotation
        // about the Y axis.
        var searchTranslation = new vec3(pivotSearchTransformation.x, 0, pivotSearchTransformation.z);

        var pivotTranslation = _siteContextController.CadModelPivot - initialTranslation;
        // The offset from the current translation to the pivot, also flattened to the XZ plane.
        var originTranslation = new vec3(pivotTranslation.x, 0, pivotTranslation.z);

        // Calculate pivot rotation
        // Rotate around corner instead of around the origin. Translate there, apply rotation, reset offset/translation
        // order is reversed due to the column-major mathemathical order in glm that we are implementing other than the column-major translation order in .NET, that is used to construct our matrices
        var newTransformation = mat4.Translate(initialTranslation) * mat4.Translate(originTranslation) * mat4.RotateY((float)((-RotationValue).DegreeToRadian())) * mat4.Translate(searchTranslation);

        // The controller is given the new matrix before it is read back, so the fields reflect
        // what it actually holds.
        _siteContextController.SetPendingTransformation(newTransformation);

        var effectiveTransformation = _siteContextController.GetEffectiveTransformation();
        // Written through the guard, so the updated translation fields do not start another
        // translation push.
        SetTransformationValuesInternally(effectiveTransformation);
    }

    /// <summary>
    /// Runs on a background thread from the X, Y and Z setters. It combines the current fields into
    /// one matrix; unlike the rotation path, it rotates about the local origin, not the pivot.
    /// </summary>
    private void UpdateSiteContextTranslation()
    {
        var translationInput = new vec3(XTranslateValue, YTranslateValue, ZTranslateValue);
        // With column vectors, T * R rotates points first and then translates them; the angle is
        // negated in the same way as in UpdateSiteContextRotation.
        var transformation = mat4.Translate(translationInput) * mat4.RotateY((float)((-RotationValue).DegreeToRadian()));
        _siteContextController.SetPendingTransformation(transformation);
    }

    #endregion

    #region Native

    /// <summary>
    /// Handles mouse interaction on native CAD geometry; all other family classes are ignored.
    /// Changes run inside one batch update so the several flag changes and effect refreshes are
    /// applied together.
    /// </summary>
    private void OnRendererAssetMouseInteraction(CadGeometryItem item, EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        if (item.FamilyClass != FamilyClass.Native)
        {
            return;
        }

        using (_scene.BeginBatchUpdate())
        {
            switch (change)
            {
                case EntityInteractionEventKind.OnHoverStart:
                {
                    IsNativeSiteHighlighted = true;
                    break;
                }
                case EntityInteractionEventKind.OnHoverEnd:
                {
                    IsNativeSiteHighlighted = false;
                    break;
                }
                case EntityInteractionEventKind.OnClickDown:
                {
                    switch (interactionParams.ClickedMouseButtons)
                    {
                        case EltadorAPI.EntityMouseInteractionMouseButton.Left:
                        {
                            // With Shift, a left click toggles the native site in or out of the
                            // selection without touching other selected views.
                            if (_keyboard.IsShiftPressed)
                            {
                                IsNativeSiteSelected = !IsNativeSiteSelected;
                            }
                            else if (!(IsNativeSiteSelected && Selection.Count == 0))
                            {
                                // ToArray takes a snapshot first, so the loop does not iterate
                                // Selection while clearing IsSelected may change it.
                                foreach (var metadataView in Selection.ToArray())
                                {
                                    metadataView.IsSelected = false;
                                }

                                IsNativeSiteSelected = true;
                            }
                            else
                            {
                                IsNativeSiteSelected = false;
                            }

                            break;
                        }
                        case EltadorAPI.EntityMouseInteractionMouseButton.Right:
                        {
                            // A right click selects the native site only when it is not yet
                            // selected, clearing other selections; an existing selection that
                            // already includes it is kept.
                            if (!IsNativeSiteSelected)
                            {
                                foreach (var metadataView in Selection.ToArray())
                                {
                                    metadataView.IsSelected = false;
                                }

                                IsNativeSiteSelected = true;
                            }

                            break;
                        }
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Tells every native CAD item its effect changed, so it can re-query the adapter for hover and
    /// selection.
    /// </summary>
    private void OnNativeSiteEffectChanged()
    {
        using (_scene.BeginBatchUpdate())
        {
            foreach (var cadItem in _scene.CadWorld.Items.OfType<CadGeometryItem>().Where(i => i.FamilyClass == FamilyClass.Native))
            {
                cadItem.OnEffectChanged();
            }
        }
    }

    #endregion

    #region PropertyChanged handling

    private void SiteContextController_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Weak handlers can still fire after disposal, so a disposed instance ignores controller
        // changes.
        if (_isDisposed)
        {
            return;
        }

        if (e.PropertyName == nameof(ISiteContextController.LoadedMetaData))
        {
            // The rebuild is queued on the dispatcher and not awaited; the other property checks
            // are skipped for this notification.
            _dispatcher.InvokeAsync(UpdateMetadataCollections);
            return;
        }

        if (e.PropertyName == nameof(ISiteContextController.TranslationDirection))
        {
            RaisePropertyChanged(nameof(TranslationDirection));
        }

        if (e.PropertyName == nameof(ISiteContextController.IsTranslating))
        {
            RaisePropertyChanged(nameof(IsTranslating));
        }

        if (e.PropertyName == nameof(ISiteContextController.ActiveTool))
        {
            RaisePropertyChanged(nameof(ActiveTool));
        }
    }

    private void SiteContextState_OnIsEditModeEnabledChanged(object? sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(IsEditModeEnabled));
    }

    #endregion

    #region Metadata

    /// <summary>
    /// Throws away all views and per-view state and rebuilds them from the scene's current items.
    /// Each item kind is built in its own try block, so one failure is logged and leaves only that
    /// collection null. It finishes by applying the scene's visibility and announcing whether
    /// anything is loaded.
    /// </summary>
    private void UpdateMetadataCollections()
    {
        _selectionSet.Clear();
        _writeableSelection.Clear();
        _highlightSet.Clear();
        _writeableHighlighted.Clear();
        _hiddenSet.Clear();
        _notPreservedSelectionSet.Clear();

        Streets = null!;
        BuildingGroups = null;
        Buildings = null!;
        Landmarks = null!;
        Topography = null;

        _metadataLookup = null!;

        _scene.SiteContext.IsEditingEnabled = true; // NOTE: This is the initial activation after new data that needs to get the proper default for the switch

        List<SceneItem> items = _scene.SiteContext.Items.ToList();
        if (items.Any())
        {
            // Order matters: SetBuildingDataSceneModel reads Streets to decide which street groups
            // get their street item.
            foreach (var action in new Action<IReadOnlyCollection<SceneItem>>[] { SetStreetsDataSceneModel, SetBuildingDataSceneModel, SetLandmarksDataSceneModel })
            {
                try
                {
                    action(items);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }
            }

            // Collections whose builder threw stay null and are skipped here.
            IEnumerable<IMetadataView> metaData = new IEnumerable<IMetadataView>?[] { Streets, Buildings, Landmarks }.Where(e => e != null).SelectMany(e => e!);

            if (_scene.SiteContext.Terrain != null)
            {
                Topography = new MetadataView<TerrainItem>(_scene.SiteContext.Terrain, Localization.SiteContext.SiteContextData_Topography_Name, this);
                metaData = metaData.Append(Topography);
            }

            // Each view is keyed by its item's metadata, and terrain uses
            // SiteContextElevationMetaData.Default, so there can be only one terrain view.
            // ToDictionary throws on a duplicate key, and this call is outside the per-kind try
            // blocks.
            _metadataLookup = metaData.ToDictionary(metaData => metaData.Item switch
            {
                BuildingItem building => building.MetaData,
                StreetItem street => street.MetaData,
                LandmarkItem landmark => landmark.MetaData,
                not null => SiteContextElevationMetaData.Default,
                null => throw new NotImplementedException()
            }, metaData => metaData);

            _sceneItemLookup = metaData.ToDictionary(metaData => metaData.Item);

            UpdateInternalVisibilityState();
        }
        else
        {
            // An empty lookup makes SaveVisibilityAsync skip saving when nothing is loaded.
            _metadataLookup = new Dictionary<SiteContextMetaData, IMetadataView>();
        }

        OnVisibilityBulkChange();
        RaisePropertyChanged(nameof(IsSiteContextLoaded));
    }

    /// <summary>
    /// Streets with blank names get no view, and the rest are sorted by display name with the
    /// default comparer rather than the alphanumeric one.
    /// </summary>
    private void SetStreetsDataSceneModel(IReadOnlyCollection<SceneItem> items)
    {
        List<StreetItem> streetItems = items.OfType<StreetItem>().ToList();
        Streets = streetItems
            .Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .Select(streetItem => new MetadataView<StreetItem>(streetItem, streetItem.Name, streetItem.GetDisplayName(_languagesProvider.ActiveLanguage), this)).OrderBy(s => s.DisplayName)
            .ToArray();
    }

    /// <summary>
    /// Builds one group view per distinct street referenced by a building, then one view per
    /// building under its group, or under a fresh unknown-street group when it has none. Streets
    /// must already be built, because its names decide whether a group carries its street item.
    /// </summary>
    private void SetBuildingDataSceneModel(IEnumerable<SceneItem> items)
    {
        // Streets is only used to check that a name exists; each group view gets a new
        // MetadataView and does not reuse the street view. When Streets is null, the lookup is
        // empty.
        Dictionary<string, MetadataView<StreetItem>> streetLookup = Streets?.ToDictionary(s => s.Name) ?? new Dictionary<string, MetadataView<StreetItem>>();

        List<MetadataView<StreetItem>> buildingGroupMetadataViews = items.OfType<BuildingItem>().Select(b => b.Street).Where(s => s != null).Distinct().Select(street =>
        {
            string name = street!.MetaData.Name;
            // A named street with no matching view in Streets gets a group with a name only and no
            // item. Such groups are left out of buildingGroupLookup.
            if (!string.IsNullOrWhiteSpace(street.Name) && !streetLookup.TryGetValue(street.Name, out _))
            {
                return new MetadataView<StreetItem>(name, this);
            }

            // A named street that has a view in Streets gets a group carrying the street item and
            // its localized display name.
            if (!string.IsNullOrWhiteSpace(street.Name))
            {
                return new MetadataView<StreetItem>(street, name, street.GetDisplayName(_languagesProvider.ActiveLanguage), this);
            }

            // The view for a street with a blank name keeps the street item but shows the generic
            // unknown name.
            return new MetadataView<StreetItem>(street, Localization.Miscellaneous.Generic_UnknownItem_Name, Localization.Miscellaneous.Generic_UnknownItem_Name, this);
        }).ToList();

        // Name-only groups have no item, so they are left out of the lookup.
        Dictionary<StreetItem, MetadataView<StreetItem>> buildingGroupLookup = buildingGroupMetadataViews
            .Where(mv => mv.Item != null!)
            .ToDictionary(mv => mv.Item!);
        // BuildingGroups holds this list instance itself, so the unknown group appended below also
        // ends up in it.
        BuildingGroups = buildingGroupMetadataViews;

        // A new unknown group is created on every rebuild, so old references no longer match it by
        // reference.
        _unknownBuildingsGroup = new MetadataView<StreetItem>(Localization.Miscellaneous.Generic_UnknownItem_Name, this);
        buildingGroupMetadataViews.Add(_unknownBuildingsGroup);

        MetadataView<BuildingItem>[] buildingMetadataViews = items.OfType<BuildingItem>().Select(building => new MetadataView<BuildingItem>(building, building.Name, building.GetDisplayName(_languagesProvider.ActiveLanguage), building.Street != null ? buildingGroupLookup[building.Street] : _unknownBuildingsGroup, this)).ToArray();
        // A group appears here only if at least one building points at it; the unknown group
        // appears only when some building has no street.
        _buildingGroupsLookup = buildingMetadataViews.GroupBy(b => b.Parent).ToDictionary(g => g.Key, g => g.AsEnumerable());
        // Buildings with a street are sorted by their group's display name and then by house
        // number; buildings without a street follow at the end, sorted by their own display name.
        // Both sorts use the alphanumeric comparer.
        Buildings = buildingMetadataViews.Where(b => !ReferenceEquals(b.Parent, _unknownBuildingsGroup))
                                         .OrderBy(b => b.Parent.DisplayName, _alphaNumericComparer)
                                         .ThenBy(b => b.Item.MetaData.HouseNumber, _alphaNumericComparer)
                                         .Concat(buildingMetadataViews.Where(b => ReferenceEquals(b.Parent, _unknownBuildingsGroup))
                                                                      .OrderBy(b => b.DisplayName, _alphaNumericComparer))
                                         .ToArray();
    }

    private void SetLandmarksDataSceneModel(IReadOnlyCollection<SceneItem> items)
    {
        var landmarks = items.OfType<LandmarkItem>().ToList();
        // Landmarks are sorted by their LandmarkType value; the local function GetDisplayName
        // builds the view, not just a name.
        Landmarks = landmarks.OrderBy(lm => lm.LandmarkType).Select(lm => GetDisplayName(lm)).ToArray();
        MetadataView<LandmarkItem> GetDisplayName(LandmarkItem landmark) => new(landmark, landmark.Name, landmark.GetDisplayName(_languagesProvider.ActiveLanguage), this);
    }

    /// <summary>
    /// Stopping first makes each start of the timer produce at least one rotation update. This runs
    /// on the timer thread, or synchronously when ActiveTool flushes a pending rotation.
    /// </summary>
    private void SiteContextTransformationUpdateTimer_OnTick(object? sender, EventArgs e)
    {
        _siteContextTransformationUpdateTimer?.Stop();

        // A rotation coming from a renderer-driven update is not applied again.
        if (!_updatingTransformationInternally)
        {
            UpdateSiteContextRotation();
        }
    }

    /// <summary>
    /// Adds to _hiddenSet the views for metadata the visibility explicitly hides, the building
    /// groups hidden by name, and the unknown group when its flag is set. This method only adds;
    /// ResetVisibility, Show and UpdateMetadataCollections remove entries.
    /// </summary>
    private void UpdateInternalVisibilityState()
    {
        var visibility = _scene.SiteContext.Visibility;

        var hiddenMetaData = SiteContextVisibilityEvaluator.GetExplicitlyHiddenItems(_metadataLookup.Keys, visibility);

        var hiddenMetaDataViews = _metadataLookup.Where(m => hiddenMetaData.Contains(m.Key)).Select(m => m.Value).ToList();
        if (BuildingGroups?.Any() == true && visibility.HiddenBuildingGroups.Any())
        {
            // Groups are matched by Name; the unknown group is left out here because its state
            // comes from AreUnknownBuildingsHidden instead.
            var hiddenGroups = BuildingGroups.Where(bg => !ReferenceEquals(bg, _unknownBuildingsGroup) && visibility.HiddenBuildingGroups.Contains(bg.Name));
            hiddenMetaDataViews.AddRange(hiddenGroups);
        }

        if (visibility.AreUnknownBuildingsHidden)
        {
            hiddenMetaDataViews.Add(_unknownBuildingsGroup!);
        }

        foreach (IMetadataView metaDataView in hiddenMetaDataViews)
        {
            _hiddenSet.Add(metaDataView);
            // A hidden view must not stay highlighted, so its hover entry is removed from both the
            // local set and the scene.
            RemoveHighlight(metaDataView);
        }

        OnSiteContextVisibilityChanged();
    }

    public async Task SaveVisibilityAsync()
    {
        // Nothing is saved when neither visibility nor terrain is changed, or no site context is
        // loaded. Terrain edits alone are saved along with the unchanged visibility.
        if ((_hasUnsavedVisibilityChanges || _unsavedTerrainEdits) && _metadataLookup?.Any() == true)
        {
            try
            {
                // Waiting for the last visibility update means the save reads the visibility that
                // edit produced.
                await _visibilityUpdate;

                if (_unsavedTerrainEdits)
                {
                    // Terrain is saved before visibility; its flag is cleared right after, so a
                    // later visibility failure does not save the terrain again.
                    await _siteContextController.SaveTerrainAsync(_scene.SiteContext.Terrain!.GetSegments());
                    _unsavedTerrainEdits = false;
                }

                await _siteContextController.SaveVisibilityAsync(_scene.SiteContext.Visibility, true);

                _hasUnsavedVisibilityChanges = false;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                // Rethrown after logging; since _hasUnsavedVisibilityChanges stays set on failure,
                // a later call tries again.
                throw;
            }
        }
    }

    #endregion

    #region Metadata view collection

    public bool IsSelected(IMetadataView view)
    {
        return _selectionSet?.Contains(view) ?? false;
    }

    /// <summary>
    /// Adds the view to the local selection and, when it can be seen in the renderer, to the
    /// scene's selected items. Returns false for a view that is already selected.
    /// </summary>
    public bool Select(IMetadataView view)
    {
        if (_selectionSet.Add(view))
        {
            _writeableSelection.Add(view);
            _notPreservedSelectionSet.Add(view);

            if (IsVisibleInRenderer(view))
            {
                // UpdateViableItems drops item-less and building-group views, so selecting a group
                // changes only the local selection.
                UpdateViableItems(_scene.SiteContext.SelectedItems.AddRange, [view]);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Mirror of Select; a view that was not selected returns false and nothing changes.
    /// </summary>
    public bool Deselect(IMetadataView view)
    {
        if (_selectionSet.Remove(view))
        {
            _writeableSelection.Remove(view);
            _notPreservedSelectionSet.Remove(view);

            if (IsVisibleInRenderer(view))
            {
                UpdateViableItems(_scene.SiteContext.SelectedItems.RemoveRange, [view]);
            }

            return true;
        }

        return false;
    }

    public bool IsHighlighted(IMetadataView view)
    {
        return _highlightSet?.Contains(view) ?? false;
    }


    /// <summary>
    /// Hidden views, including those under a hidden ancestor, cannot be highlighted; true means the
    /// view was newly added.
    /// </summary>
    public bool AddHighlight(IMetadataView view)
    {
        if (!IsVisibleInRenderer(view))
        {
            return false;
        }

        if (_highlightSet.Add(view))
        {
            _writeableHighlighted.Add(view);
            UpdateViableItems(_scene.SiteContext.HoveredItems.AddRange, view);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike AddHighlight, no visibility check is made, so views that just became hidden can still
    /// have their highlight removed.
    /// </summary>
    public bool RemoveHighlight(IMetadataView view)
    {
        if (_highlightSet.Remove(view))
        {
            _writeableHighlighted.Remove(view);
            UpdateViableItems(_scene.SiteContext.HoveredItems.RemoveRange, view);
            return true;
        }

        return false;
    }

    public bool AnyHiddenItems()
    {
        // Any difference from the Empty visibility counts, including the category flags, not only
        // per-item entries.
        return IsSiteContextLoaded && _scene.SiteContext.Visibility != SiteContextVisibility.Empty;
    }

    public bool IsHidden(IMetadataView view)
    {
        return _hiddenSet?.Contains(view) ?? false;
    }

    /// <summary>
    /// True when a selected view could still be hidden as an element, or when the native site is
    /// selected.
    /// </summary>
    public bool CanHideSelection => _notPreservedSelectionSet.Any() || IsNativeSiteSelected;

    /// <summary>
    /// Hides every selected view and, when selected, the native site, within one batch update.
    /// </summary>
    public void HideSelectedElements()
    {
        using var _ = _scene.BeginBatchUpdate();
        Hide(_selectionSet ?? new HashSet<IMetadataView>());
        if (IsNativeSiteSelected)
        {
            IsNativeSiteHidden = true;
        }
    }

    public void Hide(IMetadataView view) => Hide(new[] { view });

    /// <summary>
    /// Writes each newly hidden view into the matching part of the visibility: the
    /// unknown-buildings flag, the hidden group names, or the hidden element keys. Views already in
    /// _hiddenSet are skipped, and all changes go into one scene update.
    /// </summary>
    public void Hide(IEnumerable<IMetadataView> views)
    {
        var updatedVisibility = _scene.SiteContext.Visibility;
        foreach (IMetadataView view in views)
        {
            if (_hiddenSet.Add(view))
            {
                if (ReferenceEquals(view, _unknownBuildingsGroup))
                {
                    updatedVisibility = updatedVisibility with { AreUnknownBuildingsHidden = true };
                }
                else if (_buildingGroupsLookup!.ContainsKey(view))
                {
                    // Groups are stored by name, so any group with the same name is affected as
                    // well.
                    updatedVisibility = updatedVisibility with { HiddenBuildingGroups = updatedVisibility.HiddenBuildingGroups.Append(view.Name) };
                }
                else
                {
                    updatedVisibility = updatedVisibility with { HiddenElements = updatedVisibility.HiddenElements.Append(view.MetaDataKey) };
                    _notPreservedSelectionSet.Remove(view);
                }
            }
        }

        ApplyItemVisibilityChanges(updatedVisibility);
    }

    public void Show(IMetadataView view) => Show(new[] { view });

    /// <summary>
    /// Reverses Hide. The unknown-group flag and group names are updated whether or not the view is
    /// in _hiddenSet, but element keys are removed only for views that were in it.
    /// </summary>
    public void Show(IEnumerable<IMetadataView> views)
    {
        var updatedVisibility = _scene.SiteContext.Visibility;
        foreach (IMetadataView view in views)
        {
            if (ReferenceEquals(view, _unknownBuildingsGroup))
            {
                updatedVisibility = updatedVisibility with { AreUnknownBuildingsHidden = false };
            }

            if (_buildingGroupsLookup!.ContainsKey(view))
            {
                updatedVisibility = updatedVisibility with { HiddenBuildingGroups = updatedVisibility.HiddenBuildingGroups.Where(n => n != view.Name) };
            }

            if (_hiddenSet.Remove(view))
            {
                updatedVisibility = updatedVisibility with { HiddenElements = updatedVisibility.HiddenElements.Where(k => k != view.MetaDataKey) };
                _notPreservedSelectionSet.Add(view);
            }
        }

        ApplyItemVisibilityChanges(updatedVisibility);
    }

    /// <summary>
    /// Hide and Show build deferred Append and Where chains; ToHashSet runs them once and removes
    /// duplicates before the visibility is sent to the scene.
    /// </summary>
    private void ApplyItemVisibilityChanges(SiteContextVisibility visibility)
    {
        _visibilityUpdate = _scene.SiteContext.UpdateVisibilityAsync(visibility with
        {
            HiddenBuildingGroups = visibility.HiddenBuildingGroups.ToHashSet(),
            HiddenElements = visibility.HiddenElements.ToHashSet()
        });
        _hasUnsavedVisibilityChanges = true;
    }

    /// <summary>
    /// Applies a category-level change to the current visibility, then refreshes the hidden set and
    /// the category property notifications.
    /// </summary>
    private void ApplyPropertyVisibilityChanges(Func<SiteContextVisibility, SiteContextVisibility> visibilityUpdate)
    {
        _visibilityUpdate = _scene.SiteContext.UpdateVisibilityAsync(visibilityUpdate(_scene.SiteContext.Visibility));
        OnVisibilityBulkChange();
        _hasUnsavedVisibilityChanges = true;
    }

    /// <summary>
    /// Clears every hidden flag and entry. _hiddenSet is cleared by hand because
    /// UpdateInternalVisibilityState only adds to it. The reset still counts as unsaved.
    /// </summary>
    public void ResetVisibility()
    {
        _visibilityUpdate = _scene.SiteContext.UpdateVisibilityAsync(SiteContextVisibility.Empty);

        _hiddenSet.Clear();
        OnVisibilityBulkChange();

        _hasUnsavedVisibilityChanges = true;
    }

    /// <summary>
    /// Returns to the visibility the controller has stored, so nothing remains unsaved.
    /// </summary>
    public void RevertVisibility()
    {
        _visibilityUpdate = _scene.SiteContext.UpdateVisibilityAsync(_siteContextController.LoadVisibility());
        OnVisibilityBulkChange();
        _hasUnsavedVisibilityChanges = false;
    }

    /// <summary>
    /// The category properties have no backing fields, so their notifications are raised by hand
    /// after any change in bulk.
    /// </summary>
    private void OnVisibilityBulkChange()
    {
        UpdateInternalVisibilityState();

        RaisePropertyChanged(nameof(IsEverythingHidden));
        RaisePropertyChanged(nameof(AreBuildingsHidden));
        RaisePropertyChanged(nameof(AreLandmarksHidden));
        RaisePropertyChanged(nameof(AreStreetsHidden));
        RaisePropertyChanged(nameof(IsNativeSiteHidden));
    }

    /// <summary>
    /// Hides, in one visibility update, every overlapping scene item that has a view; items without
    /// a view are skipped.
    /// </summary>
    public async Task HideOverlappingDataAsync()
    {
        var intersectingItems = await _scene.SiteContext.FindOverlappingItemsAsync();
        var intersectingMetaData = new List<IMetadataView>();

        foreach (var siteContextVisualItem in intersectingItems)
        {
            if (_sceneItemLookup.TryGetValue(siteContextVisualItem, out var metaDataView))
            {
                intersectingMetaData.Add(metaDataView);
            }
        }

        Hide(intersectingMetaData);
    }

    #endregion

    /// <summary>
    /// Raises IsNativeSiteHidden through OnPropertyChanged in addition to the general item event.
    /// </summary>
    private void OnSiteContextVisibilityChanged()
    {
        ItemVisibilityChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(IsNativeSiteHidden));
    }

    /// <summary>
    /// True when everything is hidden, when the parent view is hidden, or when the view's category
    /// is hidden. Street views that are building groups follow AreBuildingsHidden, other street
    /// views follow AreStreetsHidden, terrain has no category, and any other view type throws.
    /// </summary>
    public bool AnyAncestorHidden(IMetadataView view)
    {
        bool anyVisibleParent = IsEverythingHidden || (view.Parent?.IsHidden ?? false);
        return anyVisibleParent || view switch
        {
            MetadataView<BuildingItem> => AreBuildingsHidden,
            MetadataView<StreetItem> => _buildingGroupsLookup?.ContainsKey(view) ?? false ? AreBuildingsHidden : AreStreetsHidden,
            MetadataView<LandmarkItem> => AreLandmarksHidden,
            MetadataView<TerrainItem> => false,
            _ => throw new NotImplementedException(),
        };
    }

    /// <summary>
    /// Stores every target under the parent, but adds only the visible ones to the scene's hovered
    /// items; the local highlight set is not changed.
    /// </summary>
    public void RegisterInheritedHighlights(object parent, IEnumerable<IMetadataView> highlightTargets)
    {
        _inheritedHighlightsBySource[parent] = highlightTargets.ToArray();
        UpdateViableItems(_scene.SiteContext.HoveredItems.AddRange, highlightTargets.Where(IsVisibleInRenderer).ToArray());
    }

    public void ClearInheritedHighlights(object parent)
    {
        // The indexer throws for a parent that was never registered, so each call must follow a
        // RegisterInheritedHighlights with the same parent.
        var formerHighlightTargets = _inheritedHighlightsBySource[parent];
        _inheritedHighlightsBySource.Remove(parent);
        UpdateViableItems(_scene.SiteContext.HoveredItems.RemoveRange, formerHighlightTargets);
    }

    /// <summary>
    /// Passes the scene items of real item views to the action, leaving out views with no item and
    /// building-group views. The action is not called when nothing is left. Example: [groupView,
    /// buildingView] calls the action with [buildingView.Item].
    /// </summary>
    private void UpdateViableItems(Action<SceneItem[]> action, params IMetadataView[] metaDataCollection)
    {
        var actionRelevant = metaDataCollection.Where(i => i.Item == null || (_buildingGroupsLookup?.ContainsKey(i) ?? false));
        var perRendererAssetItem = metaDataCollection.Except(actionRelevant).Select(i => i.Item);

        if (!perRendererAssetItem.Any())
        {
            return;
        }

        action(perRendererAssetItem.ToArray());
    }

    #region Site context controller

    public async Task RemoveSiteContextAsync()
    {
        await _siteContextController.RemoveSiteContextAsync();
        // Rebuilds right after removal so the views show the now-empty layer.
        UpdateMetadataCollections();
    }

    /// <summary>
    /// Clears the local selection and highlights, then enters transformation edit mode and loads
    /// the layer's world transform into the fields. The guard keeps that load from being pushed
    /// back to the controller.
    /// </summary>
    public async Task EnterEditModeAsync(CancellationToken cancellationToken)
    {
        _selectionSet.Clear();
        _notPreservedSelectionSet.Clear();
        _writeableSelection.Clear();
        _highlightSet.Clear();
        _writeableHighlighted.Clear();
        _updatingTransformationInternally = true;
        try
        {
            await _siteContextController.EnterTransformationEditModeAsync(cancellationToken);

            SetTransformationValues(_scene.SiteContext.WorldTransform);
        }
        finally
        {
            _updatingTransformationInternally = false;
        }
    }

    public void CancelOngoingOperation()
    {
        _siteContextController.CancelOngoingTransformationOperation();
    }

    /// <summary>
    /// Order matters: overlaps are found with the applied transformation, and the hides they cause
    /// are included in the save that follows.
    /// </summary>
    public async Task ApplyChangesAsync()
    {
        await _siteContextController.ApplyTransformationChangesAsync();

        await HideOverlappingDataAsync();
        await SaveVisibilityAsync();
    }

    public Task DiscardChangesAsync()
    {
        return _siteContextController.DiscardTransformationChangesAsync();
    }

    #endregion

    /// <summary>
    /// A view can be seen in the renderer only if neither it nor any ancestor is hidden.
    /// </summary>
    public static bool IsVisibleInRenderer(IMetadataView view) => !view.IsHidden && !view.IsAnyAncestorHidden;

    public void Dispose()
    {
        // Repeated calls return early.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        _scene.CadWorld.SelectionAdapter = null;
        _siteContextTransformationUpdateTimer?.Stop();
        _siteContextTransformationUpdateTimer = null;

        _siteContextController.PendingTransformationChangedByRenderer -= OnPendingTransformationChangedByRenderer;
    }

    /// <summary>
    /// Buildings use "house number - name" when both exist (e.g. "12" and "Town Hall" give "12 -
    /// Town Hall"), just the name or just the house number when only one exists, and false when
    /// neither exists. Streets and landmarks use their localized name, and any other metadata type
    /// throws ArgumentException.
    /// </summary>
    public static bool TryGetDisplayName(SiteContextMetaData metaData, CultureInfo displayLanguage, [NotNullWhen(true)] out string? displayName)
    {
        switch (metaData)
        {
            case SiteContextBuildingMetaData building when GetLocalizedDisplayName(building.Name, building.NameTranslations, out var buildingName):
                displayName = string.IsNullOrWhiteSpace(building.HouseNumber) ? buildingName : building.HouseNumber + " - " + buildingName;
                return true;
            case SiteContextBuildingMetaData building when !string.IsNullOrWhiteSpace(building.HouseNumber):
                displayName = building.HouseNumber;
                return true;
            case SiteContextBuildingMetaData:
                displayName = null;
                return false;
            case SiteContextStreetMetaData street: return GetLocalizedDisplayName(street.Name, street.NameTranslations, out displayName);
            case SiteContextLandmarkMetaData landmark: return GetLocalizedDisplayName(landmark.Name, landmark.NameTranslations, out displayName);
            default: throw new ArgumentException("Meta data type not supported.", nameof(metaData));
        }

        // A blank name fails. Otherwise the result is the translation for displayLanguage, else
        // the "en" translation, else the raw name. Keys must match the culture exactly, so "de-DE"
        // does not fall back to "de".
        bool GetLocalizedDisplayName(string name, IDictionary<CultureInfo, string>? translations, [NotNullWhen(true)] out string? localizedDisplayName)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                localizedDisplayName = null;
                return false;
            }

            localizedDisplayName = name;

            if (translations?.TryGetValue(displayLanguage, out var localLandmarkName) == true)
            {
                localizedDisplayName = localLandmarkName;
            }
            else if (translations?.TryGetValue(CultureInfo.GetCultureInfo("en"), out var englishLandmarkName) == true)
            {
                localizedDisplayName = englishLandmarkName;
            }

            return true;
        }
    }

    /// <summary>
    /// Maps each listed landmark type to its localized generic name; any other type throws.
    /// </summary>
    public static string GetGenericBaseLandmarkName(LandmarkType type) => type switch
    {
        LandmarkType.Statue => Localization.SiteContext.SiteContextData_GenericStatue_Name,
        LandmarkType.Fountain => Localization.SiteContext.SiteContextData_GenericFountain_Name,
        LandmarkType.Monument => Localization.SiteContext.SiteContextData_GenericMonument_Name,
        LandmarkType.Memorial => Localization.SiteContext.SiteContextData_GenericMemorial_Name,
        LandmarkType.ArchaeologicalSite => Localization.SiteContext.SiteContextData_GenericArchaeologicalSite_Name,
        LandmarkType.Ruin => Localization.SiteContext.SiteContextData_GenericRuin_Name,
        _ => throw new NotImplementedException(),
    };

    /// <summary>
    /// Restricts all queries to Native geometry and answers them from the owner's flags. It keeps a
    /// reference to its owner, which Dispose releases by clearing the CAD world's adapter.
    /// </summary>
    private class NativeSiteSelectionAdapter(SiteContextPanelViewModel Owner) : ICadGeometrySelectionAdapter
    {
        public bool IsInteractive(CadGeometryItem item)
        {
            return item.FamilyClass == FamilyClass.Native;
        }

        public bool IsHovered(CadGeometryItem item)
        {
            return item.FamilyClass == FamilyClass.Native && Owner.IsNativeSiteHighlighted;
        }

        public bool IsSelected(CadGeometryItem item)
        {
            return item.FamilyClass == FamilyClass.Native && Owner.IsNativeSiteSelected;
        }

        public void OnRendererAssetMouseInteraction(CadGeometryItem item, EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams)
        {
            // Nested types can call the owner's private members, so the handler stays private on
            // the view model.
            Owner.OnRendererAssetMouseInteraction(item, change, interactionParams);
        }
    }
}
