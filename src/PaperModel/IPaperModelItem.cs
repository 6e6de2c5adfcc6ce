namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Interface for paper model capable UI components.
/// </summary>
public interface IPaperModelItem
{
    /// <summary>
    /// Gets whether the paper model of the instance is enabled or not
    /// </summary>
    bool IsPaperModelEnabled { get; }

    /// <summary>
    /// Called when paper model state changes
    /// </summary>
    /// <param name="mode">paper model mode</param>
    void OnPaperModelGlobalStateChanged(PaperModelMode mode);
}
