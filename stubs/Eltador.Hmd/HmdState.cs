// Stand-in for the VR headset device (Eltador.Hmd): whether a headset is in use; a plain stand-in the host switches.
using System.ComponentModel;

namespace Eltador.Hmd;

public interface IHmdState : INotifyPropertyChanged
{
    bool IsEnabled { get; }
}

public class HmdState : IHmdState
{
    private bool _isEnabled;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value) return;
            _isEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        }
    }
}
