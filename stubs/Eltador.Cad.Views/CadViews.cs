// Stand-in for the CAD host program: the saved views of the open documents, kept in memory.
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;

namespace Eltador.Cad.Views;

/// <summary>A saved view of a stand-in document: a name, a camera and an optional sun.</summary>
public class CadView : ICadView
{
    private readonly CadViews _owner;
    private readonly object _lock = new();
    private readonly HashSet<ViewProperty> _lockedProperties = new();

    internal CadView(CadViews owner, CadDocument document, string name, Camera camera, SunPosition? sunPosition)
    {
        _owner = owner;
        Document = document;
        Name = name;
        Camera = camera;
        SunPosition = sunPosition;
    }

    public string Name { get; private set; }
    public ICadDocument Document { get; }
    public Camera Camera { get; private set; }
    /// <summary>The view's own sun, or null when it uses the document's sun.</summary>
    public SunPosition? SunPosition { get; private set; }

    /// <summary>The sun used when a view has none of its own.</summary>
    public static SunPosition DefaultSunPosition { get; } = new ExplicitSunPosition { Azimuth = Math.PI, Altitude = Math.PI / 4 };

    public Task<Camera> GetCameraAsync()
    {
        lock (_lock) return Task.FromResult(Camera);
    }

    public Task<SunPosition> GetSunPositionAsync()
    {
        lock (_lock) return Task.FromResult(SunPosition ?? DefaultSunPosition);
    }

    public Task<ViewProperty[]> GetLockedPropertiesAsync()
    {
        if (Document.IsClosed)
            throw new DocumentClosedException(Document);
        lock (_lock) return Task.FromResult(_lockedProperties.ToArray());
    }

    /// <summary>Makes a property unchangeable (as hosts do for e.g. views linked to sheets).</summary>
    public void SetLocked(ViewProperty property, bool isLocked)
    {
        lock (_lock)
        {
            if (isLocked)
                _lockedProperties.Add(property);
            else
                _lockedProperties.Remove(property);
        }
    }

    public async Task<(ViewProperty property, ViewPropertySetResult result)[]> SetAsync(ViewProperties properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        if (Document.IsClosed)
            throw new DocumentClosedException(Document);

        var results = new List<(ViewProperty, ViewPropertySetResult)>();
        string oldName;
        lock (_lock)
        {
            oldName = Name;
            if (properties.Name != null)
            {
                ViewPropertySetResult result;
                if (_lockedProperties.Contains(ViewProperty.Name) || !_owner.IsNameAvailable((CadDocument)Document, properties.Name, this))
                    result = ViewPropertySetResult.Failed;
                else if (properties.Name == Name)
                    result = ViewPropertySetResult.Unchanged;
                else
                {
                    Name = properties.Name;
                    result = ViewPropertySetResult.Success;
                }
                results.Add((ViewProperty.Name, result));
            }

            if (properties.Camera != null)
            {
                bool projectionChanges = properties.Camera.GetType() != Camera.GetType()
                    || properties.Camera is PerspectiveCamera p && Camera is PerspectiveCamera c && p.IsTwoPointPerspective != c.IsTwoPointPerspective;
                if (_lockedProperties.Contains(ViewProperty.CameraView)
                    || projectionChanges && _lockedProperties.Contains(ViewProperty.CameraProjectionMode))
                {
                    results.Add((ViewProperty.CameraView, ViewPropertySetResult.Failed));
                    if (projectionChanges)
                        results.Add((ViewProperty.CameraProjectionMode, ViewPropertySetResult.Failed));
                }
                else
                {
                    results.Add((ViewProperty.CameraView, properties.Camera == Camera ? ViewPropertySetResult.Unchanged : ViewPropertySetResult.Success));
                    if (projectionChanges)
                        results.Add((ViewProperty.CameraProjectionMode, ViewPropertySetResult.Success));
                    Camera = properties.Camera;
                }
            }

            if (properties.SunPosition != null)
            {
                if (_lockedProperties.Contains(ViewProperty.SunPosition))
                    results.Add((ViewProperty.SunPosition, ViewPropertySetResult.Failed));
                else
                {
                    results.Add((ViewProperty.SunPosition, properties.SunPosition == SunPosition ? ViewPropertySetResult.Unchanged : ViewPropertySetResult.Success));
                    SunPosition = properties.SunPosition;
                }
            }
        }

        if (results.Any(r => r.Item2 == ViewPropertySetResult.Success))
            await _owner.RaiseViewChangedAsync(this, oldName).ConfigureAwait(false);
        return results.ToArray();
    }

    public override string ToString() => Name;
}

/// <summary>
/// The views of the stand-in's documents: created from a captured viewport, renamed and changed
/// through <see cref="ICadView.SetAsync"/>, removed; every change raises the matching event.
/// </summary>
public class CadViews : ICadViews
{
    private static readonly char[] InvalidNameCharacters = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
    private readonly ICadDocuments _documents;

    public CadViews(ICadDocuments documents)
    {
        _documents = documents;
    }

    public event EventHandler<ViewAddedEventArgs>? ViewAdded;
    public event EventHandler<ViewChangedEventArgs>? ViewChanged;
    public event EventHandler<ViewRemovedEventArgs>? ViewRemoved;

    public Task<ICadView[]> GetAllViewsAsync(ICadDocument? document)
    {
        if (document == null || !document.IsValid())
            return Task.FromResult(Array.Empty<ICadView>());
        return document.GetViewsAsync();
    }

    public Task<ICadView> CreateViewAsync(ViewportSnapshot snapshot, string name)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return AddViewAsync(snapshot.Document, name, snapshot.Camera, snapshot.SunPosition);
    }

    /// <summary>Adds a view to a document (what a user does in the CAD program).</summary>
    public async Task<ICadView> AddViewAsync(ICadDocument document, string name, Camera camera, SunPosition? sunPosition = null)
    {
        CadDocument cadDocument = AsCadDocument(document);
        ArgumentNullException.ThrowIfNull(camera);
        if (!cadDocument.IsValid())
            throw new InvalidOperationException($"Views cannot be created in the document '{document.Name}'.");
        ViewNameValidationResult validation = Validate(cadDocument, name, null);
        if (!validation.IsNameValid)
            throw new ArgumentException(validation.ErrorMessage, nameof(name));

        var view = new CadView(this, cadDocument, name, camera, sunPosition);
        cadDocument.AddView(view);

        var added = new ViewAddedEventArgs(view);
        ViewAdded?.Invoke(this, added);
        await added.WhenAll().ConfigureAwait(false);
        return view;
    }

    public Task<bool> CanCreateViewAsync(ICadDocument document, ProjectionState projectionState)
    {
        return Task.FromResult(document is CadDocument { IsClosed: false, IsAccessible: true } && Enum.IsDefined(projectionState));
    }

    /// <summary>Checks a name for a new view of the active document.</summary>
    public Task<ViewNameValidationResult> ValidateViewNameAsync(string name)
    {
        return Task.FromResult(_documents.ActiveDocument is CadDocument active
            ? Validate(active, name, null)
            : new ViewNameValidationResult(false, "No document is open."));
    }

    public async Task RemoveViewAsync(ICadView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        CadDocument cadDocument = AsCadDocument(view.Document);
        if (!cadDocument.RemoveView(view))
            return;

        var removed = new ViewRemovedEventArgs(view);
        ViewRemoved?.Invoke(this, removed);
        await removed.WhenAll().ConfigureAwait(false);
    }

    internal bool IsNameAvailable(CadDocument document, string name, ICadView? except) => Validate(document, name, except).IsNameValid;

    internal async Task RaiseViewChangedAsync(ICadView view, string oldName)
    {
        var changed = new ViewChangedEventArgs(view, oldName);
        ViewChanged?.Invoke(this, changed);
        await changed.WhenAll().ConfigureAwait(false);
    }

    private static ViewNameValidationResult Validate(CadDocument document, string name, ICadView? except)
    {
        if (string.IsNullOrWhiteSpace(name))
            return new ViewNameValidationResult(false, "The name is empty.");
        if (name.IndexOfAny(InvalidNameCharacters) >= 0)
            return new ViewNameValidationResult(false, $"The name may not contain any of {new string(InvalidNameCharacters)}.");
        if (document.Views.Any(v => !ReferenceEquals(v, except) && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)))
            return new ViewNameValidationResult(false, $"A view named '{name}' already exists.");
        return ViewNameValidationResult.Valid;
    }

    private static CadDocument AsCadDocument(ICadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document as CadDocument
               ?? throw new ArgumentException("The document does not belong to this CAD program.", nameof(document));
    }
}
