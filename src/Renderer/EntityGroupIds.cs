namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Entities that should be grouped together in the Asset Browser are returning a group ID
/// </summary>
public enum EntityGroupIds
{
    /// <summary>
    /// Ungrouped is -1, apart from the positive group ids.
    /// </summary>
    Ungrouped = -1,
    Assets = 1,
    SiteContext = 2,
    SiteContextPlaceholder = 3,
    NativeMassings = 4
}
