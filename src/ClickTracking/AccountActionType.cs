namespace Eltador.ViewModels.ClickTracking;

/// <summary>
///     Hooks to track Account actions
/// </summary>
public enum AccountActionType
{
    /// <summary>
    /// Account actions recorded for click tracking.
    /// </summary>
    Login,
    Logout,
    Resume
}
