/*
 * Exposes the favorite scene views as an immutable array, with property change notification.
 */
using static Eltador.SceneModel.Scene;
using System.Collections.Immutable;
using System.ComponentModel;

namespace Eltador.ViewModels.ViewManagement
{
    public interface IFavoriteViewProvider : INotifyPropertyChanged
    {
        ImmutableArray<View> FavoriteViews { get; }
    }
}
