namespace Eltador.ViewModels.Assets;

/// <summary>
///     Controls how frequently an asset operation is being scheduled during a mouse drag.
/// </summary>
public enum OperationSchedule
{
    /// <summary>
    ///     Operation is queued and executed at the end of a drag.
    /// </summary>
    Queued,

    /// <summary>
    ///     Operation is executed immediately.
    /// </summary>
    Immediately
}
