namespace Eltador.EltadorSettings.Legacy;

/// <summary>
/// Describes an interface component used to sanitize a <see cref="SettingsData"/> object.
/// Sanitizing is the action of validating and correcting a file's content.
/// </summary>
public interface ISettingsSanitizer
{
    /// <summary>
    /// Sanitizes the specified data.
    /// </summary>
    /// <param name="data">The data.</param>
    void Sanitize(SettingsData data);
}
