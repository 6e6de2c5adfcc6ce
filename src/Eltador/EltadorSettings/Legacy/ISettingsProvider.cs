namespace Eltador.EltadorSettings.Legacy;

/// <summary>
/// Describes an interface component that converts the old .estx format into a new <see cref="SettingsData"/> object.
/// </summary>
public interface ISettingsProvider
{
    /// <summary>
    /// Reads the settings from the specified file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>a SettingsData object</returns>
    SettingsData Read(string filePath);
}
