namespace Eltador.ViewModels
{
    /// <summary>
    /// this Interface supports the understanding what kind of Key is pressed in the scene
    /// </summary>
    public interface IEltadorKeyboard
    {
        /// <summary>
        /// Reflects modifier state at the time it is read, not at the time of an event.
        /// </summary>
        bool IsShiftPressed { get; }
        bool IsAltPressed { get; }
        bool IsCtrlPressed { get; }
    }
}
