/*
 * Holds one process-wide lock object, exposed statically, for world updates.
 */
using System.Threading;

namespace Eltador.ViewModels.Renderer;

public static class RendererLocks
{
    public static Lock WorldUpdateLock { get; } = new();
}
