// Replacement for the maker's base library (namespace Eltador, taken by base-io): the folders the application reads and writes.
namespace Eltador;

public interface IApplicationDirectories
{
    /// <summary>The folder under which all other folders lie.</summary>
    string Root { get; }
    string UserDocuments { get; }
    string UserFolder { get; }
    string LocalUserData { get; }
    string ChaosUserData { get; }
    string Cache { get; }
    string Temporary { get; }
    string Logs { get; }
    string RendererRoot { get; }
    string RendererBinaries { get; }
    string RendererTextures { get; }
}
