namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Numeric values are explicit; 0 turns the filter off.
/// </summary>
public enum PaperModelMode
{
    /// <summary>
    /// Paper Model is disabled.
    /// </summary>
    Disabled = 0,
                
    /// <summary>
    /// Paper Model is filtering all items but overridden ones.
    /// </summary>
    AllExceptOverrides = 1,
                
    /// <summary>
    /// Paper Model is filtering only overridden items.
    /// </summary>
    OnlyOverrides = 2,
}
