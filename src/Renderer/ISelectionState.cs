using Eltador.Renderer;
using Eltador.RendererApi;
using System.Collections.Immutable;
using System.ComponentModel;

namespace Eltador.ViewModels.Renderer
{
    /// <summary>
    /// Provides the data of renderer's hover and selection state,
    /// along with events to indicate changes in the state.
    /// </summary>
    public interface ISelectionState : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the most recent selection event and its associated data.
        /// </summary>
        SelectionEventArgs LastSelectionEvent { get; }
        /// <summary>
        /// Gets the Id of the renderer instance that the cursor is on top of.
        /// </summary>
        /// <remarks>
        /// Returns <see langword="null"/> if the cursor is currently not hovering above any renderer instance.
        /// </remarks>
        RendererInstanceId? HoveredInstance { get; }
        /// <summary>
        /// Gets the Id of the renderer instance that is currently selected.
        /// </summary>
        /// <remarks>
        /// Returns <see langword="null"/> if no renderer instance is selected.
        /// </remarks>
        RendererInstanceId? SelectedInstance { get; }
        /// <summary>
        /// Gets the id of the annotation that the cursor is on top of.
        /// </summary>
        /// <remarks>
        /// Returns <see langword="null"/> if the cursor is currently not hovering above any annotation.
        /// </remarks>
        int? HoveredAnnotation { get; }
        /// <summary>
        /// Gets the id of the annotation that is currently selected.
        /// </summary>
        /// <remarks>
        /// Returns <see langword="null"/> if no annotation is selected.
        /// </remarks>
        int? SelectedAnnotation { get; }

        /// <summary>
        /// Occurs when the state of selection has changed.
        /// </summary>
        event System.EventHandler<SelectionEventArgs> SelectionChanged;
        /// <summary>
        /// Occurs when the geometry selection or hover state has changed.
        /// </summary>
        event System.EventHandler<EntitySelectionEventArgs> GeometrySelectionChanged;
        /// <summary>
        /// Occurs when the annotation state of selection or hover has changed.
        /// </summary>
        event System.EventHandler<AnnotationSelectionEventArgs> AnnotationSelectionChanged;
    }
}
