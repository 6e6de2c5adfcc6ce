using Xunit;

namespace Eltador.ViewModels.Tests.Shared;

/// <summary>
/// Renderer updates are announced through static events that every container's observers hear
/// (the RPC observer, the BIM cache, the building-performance state), and the temp folder is process-wide,
/// so the tests that depend on them run apart from all others.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class RendererUpdatesCollection
{
    public const string Name = "RendererUpdates";
}
