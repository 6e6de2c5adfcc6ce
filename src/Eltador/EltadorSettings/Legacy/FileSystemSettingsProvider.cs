/*
 * Loads settings from a file. The raw bytes are read through the file-system abstraction, and the
 * converter turns them into a form the XML serializer accepts. They are then deserialized into
 * SettingsData, which is sanitized in place before being returned.
 */
using System.IO;
using Eltador.FileSystem;
using System.Xml.Serialization;

namespace Eltador.EltadorSettings.Legacy
{
    public class FileSystemSettingsProvider : ISettingsProvider
    {
        private readonly ISettingsConverter _settingsConverter;
        private readonly ISettingsSanitizer _settingsSanitizer;
        private readonly IFileSystemProvider _fileSystemProvider;
        /// <summary>
        /// One serializer for SettingsData, built once and shared by every instance of this
        /// provider.
        /// </summary>
        public static XmlSerializer XmlSerializer { get; } = new XmlSerializer(typeof(SettingsData));

        public FileSystemSettingsProvider(
            ISettingsConverter settingsConverter,
            ISettingsSanitizer settingsSanitizer,
            IFileSystemProvider fileSystemProvider)
        {
            _settingsConverter = settingsConverter;
            _settingsSanitizer = settingsSanitizer;
            _fileSystemProvider = fileSystemProvider;
        }

        public SettingsData Read(string filePath)
        {
            var data = _fileSystemProvider.ReadAllBytes(filePath);
            using (var stream = new MemoryStream(_settingsConverter.ConvertToDeserializableState(data)))
            {
                var settingsData = (SettingsData)XmlSerializer.Deserialize(stream);
                // Sanitizing changes the deserialized object itself, so callers only ever receive
                // the sanitized result.
                _settingsSanitizer.Sanitize(settingsData);
                return settingsData;
            }
        }
    }
}
