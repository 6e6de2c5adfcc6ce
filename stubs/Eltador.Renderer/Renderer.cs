// Stand-in for the renderer host (Eltador.Renderer): renderer instance ids, id pools, the models and instances sent to the
// renderer, and the active-document observer.
using System.ComponentModel;
using Eltador.Cad.Documents;
using Eltador.RendererApi;

namespace Eltador.Renderer;

/// <summary>Identifies one instance of a model (or placeholder) in the renderer.</summary>
public readonly record struct RendererInstanceId(uint ModelId, uint InstanceId, SceneEntityType Type);

/// <summary>Hands out ids starting at 1; released ids are used again.</summary>
public class IdManager
{
    private readonly object _gate = new();
    private readonly SortedSet<int> _released = [];
    private int _next = 1;

    public int GetId()
    {
        lock (_gate)
        {
            if (_released.Count > 0)
            {
                int id = _released.Min;
                _released.Remove(id);
                return id;
            }
            return _next++;
        }
    }

    public void ReleaseId(int id)
    {
        lock (_gate)
        {
            if (id > 0 && id < _next) _released.Add(id);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _released.Clear();
            _next = 1;
        }
    }
}

/// <summary>The CAD document whose content the renderer shows.</summary>
public interface IRendererActiveDocumentObserver : INotifyPropertyChanged
{
    ICadDocument? Source { get; }
    bool? IsSourceAccessible { get; }
}

/// <summary>
/// The renderer host's observer: follows the CAD's active document (and whether it is accessible); the host may also set
/// the document directly.
/// </summary>
public class RendererActiveDocumentObserver : IRendererActiveDocumentObserver
{
    private ICadDocument? _source;
    private bool? _isSourceAccessible;

    public RendererActiveDocumentObserver()
    {
    }

    public RendererActiveDocumentObserver(ICadDocuments documents)
    {
        Source = documents.ActiveDocument;
        IsSourceAccessible = documents.ActiveDocument?.IsAccessible;
        documents.ActiveDocumentChanged += (_, e) =>
        {
            Source = e.Document;
            IsSourceAccessible = e.Document?.IsAccessible;
        };
        documents.DocumentAccessChanged += (_, e) =>
        {
            if (ReferenceEquals(e.Document, Source))
                IsSourceAccessible = e.IsAccessible;
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICadDocument? Source
    {
        get => _source;
        set
        {
            if (ReferenceEquals(_source, value)) return;
            _source = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source)));
        }
    }

    public bool? IsSourceAccessible
    {
        get => _isSourceAccessible;
        set
        {
            if (_isSourceAccessible == value) return;
            _isSourceAccessible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSourceAccessible)));
        }
    }
}

/// <summary>A model sent to the renderer, with the ids of its instances and how many entities use it.</summary>
public class SentModel
{
    public int ModelId { get; set; }
    public IdManager InstanceIds { get; } = new();
    public int UsageCount { get; set; }
}

/// <summary>One instance of a sent model.</summary>
public class SentModelInstance
{
    public SentModel Model { get; init; }
    public int InstanceId { get; init; }
    public virtual SceneEntityType EntityType => SceneEntityType.Geometry;

    public static implicit operator RendererInstanceId(SentModelInstance instance) =>
        new((uint)instance.Model.ModelId, (uint)instance.InstanceId, instance.EntityType);
}
