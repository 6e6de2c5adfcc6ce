using Eltador.FileSystem;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static Eltador.LoggerExtensionMethods;

namespace Eltador.EltadorSettings;

/// <summary>
/// For our Mac and Win Installers, manage the deletion of Installer-Configurable values from the User's Settings file.
/// </summary>
public static class InstallerUserSettingsManager
{
    /// <summary>
    /// The installer drops this marker file to request a one-time cleanup on the next run.
    /// </summary>
    private const string InstallerFlagFileName = ".DeleteInstallerConfigurableUserSettings";

    /// <summary>
    /// Only these top-level keys inside the "Settings" object are removed; other settings are kept.
    /// </summary>
    private static readonly IEnumerable<string> _settingsToDelete = new[] { "Language", "Telemetry" };

    /// <summary>
    /// Deletes the installer flag file and the specified settings from the user's settings file if the flag is present.
    /// </summary>
    /// <remarks>This method is intended for use during application startup or shutdown scenarios where
    /// installer flag files may be present to indicate pending settings cleanup. All exceptions are caught internally
    /// and reported to the provided logger; no exceptions are propagated to the caller.</remarks>
    /// <param name="userSettingsFile">The full path to the user settings file from which specific settings should be deleted. Cannot be null or empty.</param>
    /// <param name="fileSystemProvider">The file system abstraction used to access and manipulate files. Cannot be null.</param>
    /// <param name="applicationDirectories">An object that provides access to application-specific directories, including the user data directory containing the installer flag file. Cannot be null.</param>
    /// <param name="logger">The logger used to record information about file operations, errors, and skipped actions. Cannot be null.</param>
    public static void TryDeleteInstallerConfigurableUserSettings(string userSettingsFile, IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories, ILogger logger)
    {
        try
        {
            var flagFile = Path.Combine(applicationDirectories.ChaosUserData, InstallerFlagFileName);

            if (! fileSystemProvider.Exists(flagFile))
            {
                logger.LogDebug($"Installer flag file '{flagFile}' not found. Skipping deletion of User's Installer-Configurable Settings.");
                return;
            }

            // The flag is deleted before editing, so a failure later is not retried on the next
            // start.
            fileSystemProvider.Delete(flagFile);
            logger.LogInformation($"Deleted Installer flag file '{flagFile}'");

            if (! fileSystemProvider.Exists(userSettingsFile))
            {
                logger.LogDebug($"User settings file '{userSettingsFile}' not found. Skipping deletion of User's Installer-Configurable Settings.");
                return;
            }

            logger.LogInformation($"Found User settings file '{userSettingsFile}'");

            var json = fileSystemProvider.ReadAllText(userSettingsFile);
            var root = JObject.Parse(json);

            // A missing "Settings" key or a non-object value leaves the file unchanged.
            if (root["Settings"] is not JObject settingsObj)
            {
                logger.LogWarning($"Failed to parse 'Settings' from '{userSettingsFile}'. Skipping deletion of User's Installer-Configurable Settings.");
                return;
            }

            var hadAnyToRemove = false;
            foreach (var name in _settingsToDelete)
            {
                // Remove returns false when the key is absent, so settings already gone are not
                // reported.
                var removed = settingsObj.Remove(name);

                if (removed)
                {
                    logger.LogInformation($"Deleted setting '{name}' from '{userSettingsFile}'");
                    hadAnyToRemove = true;
                }
            }

            // The file is rewritten only when something changed, which also keeps its original
            // formatting otherwise.
            if (hadAnyToRemove)
            {
                fileSystemProvider.WriteAllText(userSettingsFile, JsonConvert.SerializeObject(root, Formatting.Indented));

                logger.LogInformation($"User settings file '{userSettingsFile}' updated and saved.");
            }
            else
            {
                logger.LogInformation($"No User Installer-Configurable Settings to delete from '{userSettingsFile}'");
            }
        }
        catch (Exception exception)
        {
            logger.LogException(exception, $"Failed to delete User's Installer-Configurable Settings from '{userSettingsFile}'");
        }
    }
}
