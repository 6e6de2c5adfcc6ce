// Stand-in for the CAD host program: exports the active document to the renderer's viewport and keeps it in sync.
using System.Collections.Immutable;
using Eltador.Cad.Assets;
using Eltador.Cad.Bim;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Materials;
using Eltador.Cad.Views;

namespace Eltador.Cad.RenderingSync;

/// <summary>
/// Keeps one exported world per document in memory and runs at most one live session. While a
/// session runs, a change of the active document is exported to the viewport, and world changes
/// (e.g. asset operations) are sent as new world handles.
/// </summary>
public class CadRenderingSync : ICadRenderingSync
{
    private readonly ICadDocuments _documents;
    private readonly object _lock = new();
    private readonly Dictionary<ICadDocument, FlatWorldHandle> _worlds = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ICadDocument, IBimElement[]> _bimElements = new(ReferenceEqualityComparer.Instance);
    private CadRenderingSession? _currentSession;
    private int _nextId = 1;

    public CadRenderingSync(ICadDocuments documents)
    {
        _documents = documents;
        _documents.ActiveDocumentChanged += OnActiveDocumentChanged;
    }

    /// <summary>The running session, or null when none runs.</summary>
    public ICadRenderingSession? CurrentSession
    {
        get { lock (_lock) return _currentSession is { IsDisposed: false } s ? s : null; }
    }

    /// <summary>The view shown first when the next session starts, if one was chosen.</summary>
    public ICadView? PreselectedView { get; private set; }

    public bool IsGraphicsOverrideActive { get; private set; }

    public Task PreselectViewForNextStartAsync(ICadView view)
    {
        PreselectedView = view ?? throw new ArgumentNullException(nameof(view));
        return Task.CompletedTask;
    }

    public Task SetGraphicsOverrideStateAsync(bool isActive)
    {
        IsGraphicsOverrideActive = isActive;
        return Task.CompletedTask;
    }

    public async Task<ICadRenderingSession> ExportAndStartLiveSyncAsync(ILiveViewport viewport, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(viewport);
        ICadDocument document = _documents.ActiveDocument ?? throw new InvalidOperationException("No document is open.");
        cancellationToken.ThrowIfCancellationRequested();

        ICadView? view = PreselectedView is { } preselected && ReferenceEquals(preselected.Document, document) ? preselected : null;
        PreselectedView = null;

        var session = new CadRenderingSession(this, viewport);
        CadRenderingSession? previous;
        lock (_lock)
        {
            previous = _currentSession;
            _currentSession = session;
        }
        previous?.Dispose();

        await session.ExportAsync(document, view, true).ConfigureAwait(false);
        cancellationToken.Register(session.Dispose);
        return session;
    }

    /// <summary>The current exported world of a document (empty for a new document).</summary>
    public FlatWorldHandle GetWorld(ICadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_lock)
        {
            if (!_worlds.TryGetValue(document, out FlatWorldHandle? handle))
                _worlds[document] = handle = new FlatWorldHandle(FlatWorldSnapshot.Empty);
            return handle;
        }
    }

    /// <summary>Replaces a document's world (as a design change in the CAD program does) and sends it to a running session.</summary>
    public async Task SetWorldAsync(ICadDocument document, FlatWorldSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        FlatWorldHandle handle;
        lock (_lock)
        {
            handle = new FlatWorldHandle(snapshot, GetWorld(document));
            _worlds[document] = handle;
        }

        if (CurrentSession is CadRenderingSession session && ReferenceEquals(session.Document, document))
            await session.Viewport.SetWorldAsync(handle).ConfigureAwait(false);
    }

    /// <summary>Sets the BIM elements of a document (what the CAD program reports for its elements).</summary>
    public void SetBimElements(ICadDocument document, IEnumerable<IBimElement> elements)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_lock)
            _bimElements[document] = elements.ToArray();
    }

    public IBimElement[] GetBimElements(ICadDocument document)
    {
        lock (_lock)
            return _bimElements.TryGetValue(document, out IBimElement[]? elements) ? elements.ToArray() : Array.Empty<IBimElement>();
    }

    /// <summary>Runs asset operations on a document's world, in order, and sends the new world to a running session.</summary>
    public async Task<IReadOnlyList<AssetOperationResult>> ExecuteAssetOperationsAsync(ICadDocument document, IProgress<int>? progress, params ICadAssetOperation[] operations)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(operations);
        if (document.IsClosed)
            throw new DocumentClosedException(document);

        FlatWorldSnapshot snapshot = await GetWorld(document).GetWorldSnapshotAsync().ConfigureAwait(false);
        var instances = snapshot.Instances.ToBuilder();
        var contents = snapshot.Contents.ToBuilder();
        var results = new List<AssetOperationResult>(operations.Length);

        for (int i = 0; i < operations.Length; i++)
        {
            results.Add(Apply(operations[i], instances, contents));
            progress?.Report((i + 1) * 100 / operations.Length);
        }

        await SetWorldAsync(document, new FlatWorldSnapshot(instances.ToImmutable(), contents.ToImmutable(), snapshot.Materials)).ConfigureAwait(false);
        return results;
    }

    private AssetOperationResult Apply(ICadAssetOperation operation,
        ImmutableDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance>.Builder instances,
        ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Builder contents)
    {
        switch (operation)
        {
            case CreateOperation create when create.Asset is { } asset:
            {
                var contentId = new FlatWorldContentId(NextId());
                var instanceId = new FlatWorldContentInstanceId(NextId());
                contents[contentId] = new ExportedAsset { Source = asset.AssetSource, Id = asset.Id };
                instances[instanceId] = new FlatWorldContentInstance
                {
                    Content = contentId,
                    Transformation = create.Transformation,
                    PersistentId = [instanceId.ToString()],
                    FamilyClass = Eltador.RendererApi.FamilyClass.Asset,
                    AssetParametricOptionsData = create.ParametricOptionsData,
                };
                return new AssetOperationResult(true, null, instanceId);
            }
            case CreateOperation:
                return AssetOperationResult.Failed("The create operation has no asset.");
            case DeleteOperation delete:
                if (!instances.TryGetValue(delete.AssetInstanceId, out FlatWorldContentInstance? deleted))
                    return AssetOperationResult.Failed($"No asset instance {delete.AssetInstanceId}.");
                if (deleted.IsReadonly)
                    return AssetOperationResult.Failed($"The asset instance {delete.AssetInstanceId} is read-only.");
                instances.Remove(delete.AssetInstanceId);
                if (!instances.Values.Any(i => i.Content == deleted.Content))
                    contents.Remove(deleted.Content);
                return new AssetOperationResult(true, null);
            case ModifyOperation modify:
                if (!instances.TryGetValue(modify.AssetInstanceId, out FlatWorldContentInstance? modified))
                    return AssetOperationResult.Failed($"No asset instance {modify.AssetInstanceId}.");
                if (modified.IsReadonly)
                    return AssetOperationResult.Failed($"The asset instance {modify.AssetInstanceId} is read-only.");
                instances[modify.AssetInstanceId] = modified with
                {
                    Transformation = modify.Transformation,
                    AssetParametricOptionsData = modify.ParametricOptionsData,
                };
                return new AssetOperationResult(true, null);
            default:
                return AssetOperationResult.Failed($"Unknown asset operation {operation?.GetType().Name}.");
        }
    }

    /// <summary>A new id for contents and instances created by the stand-in.</summary>
    internal int NextId() => Interlocked.Increment(ref _nextId);

    internal void OnSessionDisposed(CadRenderingSession session)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_currentSession, session))
                _currentSession = null;
        }
    }

    private void OnActiveDocumentChanged(object? sender, ActiveDocumentChangedEventArgs e)
    {
        if (CurrentSession is CadRenderingSession session && e.Document != null && !ReferenceEquals(session.Document, e.Document))
            e.AddAwaitedTask(session.ExportAsync(e.Document, null, true));
    }
}

/// <summary>A running live link of <see cref="CadRenderingSync"/>.</summary>
public sealed class CadRenderingSession : ICadRenderingSession
{
    private readonly CadRenderingSync _owner;
    private int _disposed;

    internal CadRenderingSession(CadRenderingSync owner, ILiveViewport viewport)
    {
        _owner = owner;
        Viewport = viewport;
    }

    public ILiveViewport Viewport { get; }

    /// <summary>The document shown in the viewport.</summary>
    public ICadDocument? Document { get; private set; }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public Task ExportDocumentAsync(ICadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return ExportAsync(document, null, true);
    }

    public async Task<SetCameraResult> ExportViewAsync(ICadView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (IsDisposed)
            return SetCameraResult.Failure;
        if (view.Document.IsClosed || !view.Document.IsAccessible)
            return SetCameraResult.Failure;
        await ExportAsync(view.Document, view, !ReferenceEquals(view.Document, Document)).ConfigureAwait(false);
        return SetCameraResult.Success;
    }

    public Task<IReadOnlyList<AssetOperationResult>> ExecuteAssetOperationsAsync(IProgress<int> progress, params ICadAssetOperation[] operations)
    {
        ThrowIfDisposed();
        ICadDocument document = Document ?? throw new InvalidOperationException("No document is shown.");
        return _owner.ExecuteAssetOperationsAsync(document, progress, operations);
    }

    public Task<IBimElement[]> GetAllBimElementsAsync()
    {
        ThrowIfDisposed();
        return Task.FromResult(Document is { } document ? _owner.GetBimElements(document) : Array.Empty<IBimElement>());
    }

    /// <summary>
    /// The materials shown in the renderer in place of the CAD's own (last one per CAD material);
    /// the CAD materials themselves are left unchanged.
    /// </summary>
    public IReadOnlyDictionary<ICadMaterial, Material> OverwrittenMaterials
    {
        get { lock (_overwrittenMaterials) return new Dictionary<ICadMaterial, Material>(_overwrittenMaterials, ReferenceEqualityComparer.Instance); }
    }

    private readonly Dictionary<ICadMaterial, Material> _overwrittenMaterials = new(ReferenceEqualityComparer.Instance);

    public Task OverwriteMaterialAsync(ICadMaterial target, Material material)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(material);
        ThrowIfDisposed();
        lock (_overwrittenMaterials)
            _overwrittenMaterials[target] = material;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _owner.OnSessionDisposed(this);
    }

    internal async Task ExportAsync(ICadDocument document, ICadView? view, bool sendWorld)
    {
        ThrowIfDisposed();
        if (document.IsClosed || !document.IsAccessible)
            throw new InvalidOperationException($"The document '{document.Name}' cannot be exported.");

        Document = document;
        IExportProgress progress = await Viewport.StartExportAsync().ConfigureAwait(false);
        try
        {
            await progress.ReportProgressAsync(new ProgressInfo(0, $"Exporting {document.Name}")).ConfigureAwait(false);
            var content = new ViewContent
            {
                World = sendWorld ? _owner.GetWorld(document) : null,
                Camera = view != null ? await view.GetCameraAsync().ConfigureAwait(false) : null,
                SunPosition = view != null ? await view.GetSunPositionAsync().ConfigureAwait(false) : null,
            };
            await Viewport.InitializeContextAsync(new ViewportContext(document, view), content, sendWorld).ConfigureAwait(false);
            await progress.ReportProgressAsync(new ProgressInfo(100, $"Exported {document.Name}")).ConfigureAwait(false);
        }
        finally
        {
            await progress.DisposeAsync().ConfigureAwait(false);
            await Viewport.FinishExportAsync().ConfigureAwait(false);
        }
    }

    private void ThrowIfDisposed()
    {
        if (IsDisposed)
            throw new ObjectDisposedException(nameof(CadRenderingSession));
    }
}
