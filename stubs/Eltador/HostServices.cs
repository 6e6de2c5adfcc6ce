// Replacement for the maker's base library (namespace Eltador): small application-service interfaces the host implements (shutdown, version).
namespace Eltador
{
    /// <summary>The host's shutdown coordination: work in a keep-alive scope delays the shutdown until the scope is disposed.</summary>
    public interface IShutdownManager
    {
        bool IsShutdownRequested { get; }

        IDisposable BeginKeepAliveScope(object reason);
    }

    /// <summary>Reads the product's version.</summary>
    public interface IVersionReader
    {
        Version ProductVersion { get; }

        Version ReadProductVersion();

        /// <summary>The full technical version text (for example "1.2.3.4567").</summary>
        string ReadTechnicalVersion();
    }
}
