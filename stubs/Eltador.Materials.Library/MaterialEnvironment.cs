// Replacement for the maker's library Eltador.Materials.Library: where the online material library keeps its local files.
using System.IO;
using Eltador.FileSystem;

namespace Eltador.Materials.Library
{
    /// <summary>The local folders of the material library.</summary>
    public class MaterialEnvironment
    {
        public MaterialEnvironment(IApplicationDirectories applicationDirectories)
            : this(Path.Combine(applicationDirectories.LocalUserData, "Materials"))
        {
        }

        public MaterialEnvironment(string rootDirectory)
        {
            RootDirectory = rootDirectory;
        }

        public string RootDirectory { get; }

        /// <summary>Cached names and thumbnails of library materials, one JSON file per material.</summary>
        public string MetaDataDirectory => Path.Combine(RootDirectory, "MetaData");

        /// <summary>The user's own material library settings (favourites, seen materials).</summary>
        public string UserSettingsDirectory => Path.Combine(RootDirectory, "UserSettings");
    }
}
