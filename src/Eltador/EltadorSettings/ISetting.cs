/*
 * Exposes a read-only, covariant value that itself raises property-change notifications.
 */
using System.ComponentModel;

namespace Eltador.EltadorSettings;

public interface ISetting<out T> : INotifyPropertyChanged where T : INotifyPropertyChanged
{
    T Value { get; }
}
