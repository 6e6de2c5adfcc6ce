namespace Eltador.EltadorSettings.Legacy;

/// <summary>
/// Describes an interface component that converts old Eltador settings formats into
/// the correct format for serialization and deserialization.
/// </summary>
public interface ISettingsConverter
{
    /// <summary>
    /// Converts old settings format to new settings format, for compatibility.
    /// </summary>
    /// <param name="content"> The file content.</param>
    /// <returns>The converted file content.</returns>
    byte[] ConvertToDeserializableState(byte[] content);

    /// <summary>
    /// Converts settings format from the current to the old format for output.
    /// </summary>
    /// <param name="content"> The file content.</param>
    /// <returns>The converted file content.</returns>
    byte[] ConvertToSerializableState(byte[] content);
}
