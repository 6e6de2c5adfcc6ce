using System.Collections.Generic;

namespace Eltador.ViewModels;

/// <summary>
///     Generator of standalone executables. The generated executable runs a specific scene
///     without showing any dialogues in a dedicated window.
/// </summary>
public interface IStandaloneGenerator
{
    /// <summary>
    ///     Generates a standalone executable file with the ese file embedded into.
    /// </summary>
    /// <param name="filepath">The filepath for the generated standalone executable.</param>
    /// <param name="userDataPath">The ese file which should be embedded into the standalone file.</param>
    /// <param name="diagnosticOutput">flag to build standalone executable with additional diagnostic output.</param>
    /// <param name="compressed">
    ///     Flag indicating whether the files should be packaged without compression, which takes longer to
    ///     package, but is suitable for web delivery.
    /// </param>
    void Generate(string filepath, string userDataPath, bool diagnosticOutput = false, bool compressed = true,
        List<string>? filesToExcludeFromChecking = null);
}
