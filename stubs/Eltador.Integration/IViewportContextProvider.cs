// Stand-in for the CAD host program's integration layer: what the renderer's viewport currently shows.
using System.ComponentModel;
using Eltador.Cad.RenderingSync;

namespace Eltador.Integration;

/// <summary>The document and view shown in the viewport, and the viewport's aspect ratio; both notify changes.</summary>
public interface IViewportContextProvider : INotifyPropertyChanged
{
    ViewportContext? Context { get; set; }

    /// <summary>Width divided by height, or null while unknown.</summary>
    double? AspectRatio { get; set; }
}
