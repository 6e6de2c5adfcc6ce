/*
 * Keeps building performance state for each open CAD document: two version counters plus the
 * latest room detection and analysis results, all in caches keyed by document. Public properties
 * always resolve against the current active document, so switching documents only needs change
 * notifications and never copies data. When a successful renderer update touches CAD geometry or
 * materials, the world version rises and the change event fires. OnWorldChanged always goes on
 * into OnSettingsChanged, so a world change also raises the analysis counter. Closing a document
 * drops its entries, and stopping the instance clears every cache.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using Eltador.BuildingPerformance;
using Eltador.Cad.Documents;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.PaperModel;

namespace Eltador.ViewModels.BuildingPerformance;

public class BuildingPerformanceState : ObservableObject
{
    /// <summary>
    /// Only these categories are inspected: an update that changes neither geometries nor materials
    /// is ignored before the changed objects are scanned.
    /// </summary>
    private const RendererUpdateCategories RelevantUpdateFlags =
        RendererUpdateCategories.Geometries
        | RendererUpdateCategories.Materials;

    /// <summary>
    /// The three caches share the same keys, and their entries live until the document closes or
    /// the instance stops.
    /// </summary>
    private readonly ConcurrentDictionary<ICadDocument, VersionCacheEntry> _versionCache = new();
    private readonly ConcurrentDictionary<ICadDocument, RoomDetectionCacheEntry?> _roomDetectionCache = new();
    private readonly ConcurrentDictionary<ICadDocument, AnalysisCacheEntry?> _analysisCache = new();
    private readonly ICadDocuments _cadDocuments;

    /// <summary>
    /// Yields the default (World 0, Analysis 0) when there is no active document or nothing has
    /// been recorded for it yet.
    /// </summary>
    public VersionCacheEntry Versions =>
        _cadDocuments.ActiveDocument is {} document
        ? _versionCache.GetValueOrDefault(document)
        : default;

    public RoomDetectionCacheEntry? RoomDetection
    {
        get =>
            _cadDocuments.ActiveDocument is {} document
            ? _roomDetectionCache.GetValueOrDefault(document)
            : default;
        // With no active document the assigned value is dropped and no notification is raised.
        set
        {
            if (_cadDocuments.ActiveDocument is {} document)
            {
                _roomDetectionCache[document] = value;
                RaisePropertyChanged();
            }
        }
    }

    public AnalysisCacheEntry? Analysis
    {
        get =>
            _cadDocuments.ActiveDocument is {} document
            ? _analysisCache.GetValueOrDefault(document)
            : default;
        set
        {
            if (_cadDocuments.ActiveDocument is {} document)
            {
                _analysisCache[document] = value;
                RaisePropertyChanged();
            }
        }
    }

    public bool IsFirstRoomDetection { get; set; } = true;

    public bool IsFirstAnalysis { get; set; } = true;

    private bool _isVisualizationEnabled;

    public bool IsVisualizationEnabled
    {
        get => _isVisualizationEnabled;
        set => SetProperty(ref _isVisualizationEnabled, value);
    }

    /// <summary>
    /// Gets or sets if the room detect type changed notification was shown or not
    /// </summary>
    public bool RoomTypeChangedNotificationShown { get; set; }

    /// <summary>
    /// Invoked when project geometry or materials are changed in the active CAD document.
    /// </summary>
    public System.EventHandler? ProjectGeometryOrMaterialsChanged;

    public BuildingPerformanceState(IEltadorInstance eltadorInstance, ICadDocuments cadDocuments)
    {
        // The check is deferred to the update-succeeded callback below, so failed renderer updates
        // never change versions.
        EltadorScene.MainSceneRendererUpdateStarting += OnMainSceneRendererUpdateStarting;
        eltadorInstance.EltadorStopped += (_, _) => ResetValues();

        _cadDocuments = cadDocuments;
        // The last argument gives the handler a way to detach itself from ActiveDocumentChanged.
        _cadDocuments.ActiveDocumentChanged += WeakEventHandler.Build<ActiveDocumentChangedEventArgs>(
            OnActiveDocumentChanged,
            this,
            eventHandler => _cadDocuments.ActiveDocumentChanged -= eventHandler);

        _cadDocuments.DocumentClosed += WeakEventHandler.Build<DocumentClosedEventArgs>(
            OnDocumentClosed,
            this,
            eventHandler => _cadDocuments.DocumentClosed -= eventHandler);
    }

    private void OnMainSceneRendererUpdateStarting(object? sender, RendererUpdateEventArgs e)
    {
        e.OnUpdateSucceeded(result =>
        {
            if ((result.RendererChanges & RelevantUpdateFlags) != 0)
            {
                // A PaperModelMaterial counts only when its Source is a CadMaterial; other changed
                // objects, even in a relevant update, are ignored.
                if (result.ChangedObjects.Any(o => o is CadGeometryItem or CadMaterial or PaperModelMaterial { Source: CadMaterial }))
                {
                    OnWorldChanged();
                    ProjectGeometryOrMaterialsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        });
    }

    /// <summary>
    /// Caches are untouched; raising these three names makes observers re-read the properties,
    /// which now look up the new active document.
    /// </summary>
    private void OnActiveDocumentChanged(object? sender, ActiveDocumentChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(Versions));
        RaisePropertyChanged(nameof(RoomDetection));
        RaisePropertyChanged(nameof(Analysis));
    }

    private void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
    {
        // TryRemove also covers documents that were never cached, so closing an unanalysed
        // document is harmless.
        _versionCache.TryRemove(e.Document, out _);
        _roomDetectionCache.TryRemove(e.Document, out _);
        _analysisCache.TryRemove(e.Document, out _);
    }

    public void OnWorldChanged()
    {
        if (_cadDocuments.ActiveDocument is {} document)
        {
            // Example: no entry gives (1,0), then OnSettingsChanged makes it (1,1); an entry (3,5)
            // becomes (4,5) and then (4,6).
            _versionCache.AddOrUpdate(
                document,
                static _ => new VersionCacheEntry(World: 1, Analysis: 0),
                static (_, value) => new VersionCacheEntry(World: value.World + 1, value.Analysis));
        }

        OnSettingsChanged();
    }

    public void OnSettingsChanged()
    {
        if (_cadDocuments.ActiveDocument is {} document)
        {
            // Example: no entry gives (0,1); an entry (2,3) becomes (2,4), with World unchanged.
            _versionCache.AddOrUpdate(
                document,
                static _ => new VersionCacheEntry(World: 0, Analysis: 1),
                static (_, value) => new VersionCacheEntry(value.World, Analysis: value.Analysis + 1));
        }

        // Raised even when there is no active document and nothing was updated.
        RaisePropertyChanged(nameof(Versions));
    }

    /// <summary>
    /// Runs when the instance stops, and afterwards every property reads its default until new
    /// values are set.
    /// </summary>
    private void ResetValues()
    {
        _versionCache.Clear();
        _roomDetectionCache.Clear();
        _analysisCache.Clear();
        RaisePropertyChanged(nameof(Versions));
        RaisePropertyChanged(nameof(RoomDetection));
        RaisePropertyChanged(nameof(Analysis));
    }
}

/// <summary>
/// World counts geometry or material changes, and Analysis counts those plus settings changes.
/// </summary>
public readonly record struct VersionCacheEntry(int World, int Analysis);

public readonly record struct RoomDetectionCacheEntry(RoomDetectionResult Result, int Version);

public readonly record struct AnalysisCacheEntry(AnalysisResult Result, int Version);
