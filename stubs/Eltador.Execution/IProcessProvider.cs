// Replacement for the maker's library Eltador.Execution: IProcessProvider, starting external processes (documents, links) through the OS.
using System.Diagnostics;

namespace Eltador.Execution
{
    public interface IProcessProvider
    {
        /// <summary>Starts a process as described (a file or URL with UseShellExecute opens it with its associated program).</summary>
        Process? Start(ProcessStartInfo startInfo);
    }

    /// <summary>Starts processes with <see cref="Process.Start(ProcessStartInfo)"/>.</summary>
    public sealed class ProcessProvider : IProcessProvider
    {
        public Process? Start(ProcessStartInfo startInfo) => Process.Start(startInfo ?? throw new ArgumentNullException(nameof(startInfo)));
    }
}
