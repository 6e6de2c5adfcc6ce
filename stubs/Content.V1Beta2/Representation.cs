// Replacement for the maker's content service messages Content.V1Beta2 (gRPC contract of the Cosmos content service, not served): package representations and files.
using System.Collections.Generic;

namespace Content.V1Beta2;

public sealed class Representation
{
    public static class Types
    {
        public enum Target
        {
            Unspecified = 0,
            Eltador = 1,
            VRay = 2,
            Corona = 3,
        }
    }

    public List<Types.Target> Targets { get; set; } = new();

    public List<RepresentationAsset> Assets { get; set; } = new();

    public RepresentationMaterial Material { get; set; } = new();
}

public sealed class RepresentationAsset
{
    public File File { get; set; } = new();
}

public sealed class RepresentationMaterial
{
    public File File { get; set; } = new();
}

public sealed class File
{
    public static class Types
    {
        public enum Format
        {
            Unspecified = 0,
            Zip = 1,
            Gltf = 2,
            Vrmat = 3,
            Image = 4,
            Other = 5,
        }
    }

    /// <summary>Path of the file inside its package (starting with '/').</summary>
    public string Path { get; set; } = string.Empty;

    public Types.Format Format { get; set; }
}

public sealed class ApplicationState
{
    public ConnectionInfo ConnectionInfo { get; set; } = new();
}

public sealed class ConnectionInfo
{
    public bool Online { get; set; }
}
