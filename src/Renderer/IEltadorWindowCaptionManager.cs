/*
 * Provides the window caption and its branded variant, with change notifications.
 */
using System.ComponentModel;

namespace Eltador.ViewModels.Renderer;

public interface IEltadorWindowCaptionManager : INotifyPropertyChanged
{
    string Caption { get; }
    string BrandedCaption { get; }
}
