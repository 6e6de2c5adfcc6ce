// Replacement for the maker's library Eltador.Standalone: the contract of the standalone (walkthrough) exporter, implemented by the library's StandaloneExporter.
using Eltador.RendererApi;

namespace Eltador.Standalone;

public interface IStandaloneExporter
{
    /// <summary>The folder the renderer writes the standalone into.</summary>
    string TargetTempDir { get; }

    /// <summary>Exports the current scene as a standalone; blocks until the renderer has finished.</summary>
    void ExportScene(string standaloneName, StandaloneMode mode);

    /// <summary>Deletes <see cref="TargetTempDir"/>; never throws.</summary>
    void Cleanup();
}
