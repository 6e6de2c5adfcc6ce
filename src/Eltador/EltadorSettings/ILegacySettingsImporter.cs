namespace Eltador.EltadorSettings;

/// <summary>
/// Describes an interface component that converts old Eltador settings format (.estx) to the Eltador Settings data format (.eltador).
/// </summary>
public interface ILegacySettingsImporter
{
    /// <summary>
    /// Import the specified file path.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>a SettingsData object with the settings imported.</returns>
    SettingsData Import(string filePath);
}
