// Replacement for the maker's library Eltador.Configuration: the renderer location configuration of a developer install (user configuration file), the launch configuration and special paths.
using System.Text.Json;

namespace Eltador.Configuration
{
    /// <summary>Where the renderer lives: its root folder and the binaries and textures folders relative to it.</summary>
    public class EltadorConfiguration
    {
        public RendererConfiguration? Renderer { get; set; }

        public class RendererConfiguration
        {
            public string? RootDir { get; set; }
            public string? BinariesDir { get; set; }
            public string? TexturesDir { get; set; }
        }
    }

    public interface IEltadorConfigurationProvider
    {
        /// <summary>Writes the user's configuration; it overrides the installed one on the next start.</summary>
        void SaveUserConfiguration(EltadorConfiguration configuration);

        /// <summary>The saved user configuration, or null when none was saved.</summary>
        EltadorConfiguration? LoadUserConfiguration();
    }

    /// <summary>Keeps the user configuration as JSON in a file chosen by the host (for example under the user data folder).</summary>
    public sealed class EltadorConfigurationProvider : IEltadorConfigurationProvider
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private readonly string _userConfigurationFile;

        public EltadorConfigurationProvider(string userConfigurationFile)
        {
            if (string.IsNullOrWhiteSpace(userConfigurationFile))
            {
                throw new ArgumentException("A configuration file path is required.", nameof(userConfigurationFile));
            }

            _userConfigurationFile = userConfigurationFile;
        }

        public void SaveUserConfiguration(EltadorConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);
            var directory = Path.GetDirectoryName(Path.GetFullPath(_userConfigurationFile));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_userConfigurationFile, JsonSerializer.Serialize(configuration, JsonOptions));
        }

        public EltadorConfiguration? LoadUserConfiguration()
        {
            return File.Exists(_userConfigurationFile)
                ? JsonSerializer.Deserialize<EltadorConfiguration>(File.ReadAllText(_userConfigurationFile))
                : null;
        }
    }

    /// <summary>Environment variables the renderer is launched with, stored as launchconfig.json in a folder.</summary>
    public sealed class LaunchConfig
    {
        public const string FileName = "launchconfig.json";

        public Dictionary<string, string> EnvironmentVariables { get; set; } = new();

        /// <summary>Reads the folder's launch configuration; an empty one when the file does not exist.</summary>
        public static LaunchConfig Load(string directory)
        {
            var file = Path.Combine(directory, FileName);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<LaunchConfig>(File.ReadAllText(file)) ?? new LaunchConfig()
                : new LaunchConfig();
        }

        public void Save(string directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, FileName), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public static class SpecialPaths
    {
        /// <summary>Environment variable naming the repository root of a developer install.</summary>
        public const string RepoRootVariable = "ELTADOR_REPO_ROOT";

        /// <summary>The repository root of a developer install: the folder named by ELTADOR_REPO_ROOT, else the application's folder.</summary>
        public static string EltadorRepoRoot =>
            Environment.GetEnvironmentVariable(RepoRootVariable) is { Length: > 0 } root ? root : AppContext.BaseDirectory;
    }
}
