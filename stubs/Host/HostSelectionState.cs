// Stand-in for the renderer's host program: the renderer window's hover and selection state (ISelectionState), fed by the host with the renderer's selection events.
using System.ComponentModel;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using GlmSharp;

namespace Eltador.Host;

/// <summary>
/// Keeps the hovered and selected renderer instance and annotation. The host reports each renderer
/// selection event; <see cref="SelectionStatusChange.Change"/> is a hover change,
/// <see cref="SelectionStatusChange.Select"/> selects, <see cref="SelectionStatusChange.Deselect"/> clears.
/// </summary>
public sealed class HostSelectionState : ISelectionState
{
    /// <summary>Annotation id that stands for "no annotation".</summary>
    public const int NoAnnotation = -1;

    private readonly object _sync = new();
    private SelectionEventArgs? _lastSelectionEvent;
    private RendererInstanceId? _hoveredInstance;
    private RendererInstanceId? _selectedInstance;
    private int? _hoveredAnnotation;
    private int? _selectedAnnotation;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<SelectionEventArgs>? SelectionChanged;
    public event EventHandler<EntitySelectionEventArgs>? GeometrySelectionChanged;
    public event EventHandler<AnnotationSelectionEventArgs>? AnnotationSelectionChanged;

    public SelectionEventArgs LastSelectionEvent
    {
        get { lock (_sync) return _lastSelectionEvent!; }
    }

    public RendererInstanceId? HoveredInstance
    {
        get { lock (_sync) return _hoveredInstance; }
    }

    public RendererInstanceId? SelectedInstance
    {
        get { lock (_sync) return _selectedInstance; }
    }

    public int? HoveredAnnotation
    {
        get { lock (_sync) return _hoveredAnnotation; }
    }

    public int? SelectedAnnotation
    {
        get { lock (_sync) return _selectedAnnotation; }
    }

    /// <summary>The renderer reports a geometry hover or selection (model id uint.MaxValue: nothing hit).</summary>
    public void ReportEntitySelection(uint modelId, uint instanceId, EntitySelectionTargetType targetType, SelectionStatusChange statusChange, vec3 worldspacePosition)
    {
        var args = new EntitySelectionEventArgs(modelId, instanceId, targetType, statusChange, worldspacePosition);
        var changed = new List<string> { nameof(LastSelectionEvent) };
        lock (_sync)
        {
            _lastSelectionEvent = args;
            switch (statusChange)
            {
                case SelectionStatusChange.Change:
                    if (!Equals(_hoveredInstance, args.SelectedInstance))
                    {
                        _hoveredInstance = args.SelectedInstance;
                        changed.Add(nameof(HoveredInstance));
                    }

                    break;
                case SelectionStatusChange.Select:
                    if (!Equals(_selectedInstance, args.SelectedInstance))
                    {
                        _selectedInstance = args.SelectedInstance;
                        changed.Add(nameof(SelectedInstance));
                    }

                    break;
                case SelectionStatusChange.Deselect:
                    if (_selectedInstance is not null)
                    {
                        _selectedInstance = null;
                        changed.Add(nameof(SelectedInstance));
                    }

                    break;
            }
        }

        Raise(changed);
        GeometrySelectionChanged?.Invoke(this, args);
    }

    /// <summary>The renderer reports an annotation hover or selection (<see cref="NoAnnotation"/>: none).</summary>
    public void ReportAnnotationSelection(int annotationId, SelectionStatusChange statusChange)
    {
        var args = new AnnotationSelectionEventArgs(annotationId, statusChange);
        int? id = annotationId == NoAnnotation ? null : annotationId;
        var changed = new List<string>();
        lock (_sync)
        {
            switch (statusChange)
            {
                case SelectionStatusChange.Change:
                    if (_hoveredAnnotation != id)
                    {
                        _hoveredAnnotation = id;
                        changed.Add(nameof(HoveredAnnotation));
                    }

                    break;
                case SelectionStatusChange.Select:
                    if (_selectedAnnotation != id)
                    {
                        _selectedAnnotation = id;
                        changed.Add(nameof(SelectedAnnotation));
                    }

                    break;
                case SelectionStatusChange.Deselect:
                    if (_selectedAnnotation is not null)
                    {
                        _selectedAnnotation = null;
                        changed.Add(nameof(SelectedAnnotation));
                    }

                    break;
            }
        }

        Raise(changed);
        AnnotationSelectionChanged?.Invoke(this, args);
    }

    private void Raise(List<string> names)
    {
        foreach (var name in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        if (names.Contains(nameof(LastSelectionEvent)))
        {
            SelectionChanged?.Invoke(this, LastSelectionEvent);
        }
    }
}
