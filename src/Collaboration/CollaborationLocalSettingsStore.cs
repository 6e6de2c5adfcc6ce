/*
 * Stores per-document settings as one JSON file per document, under the user documents folder in a
 * Collaboration folder for each host brand. Each setting type is kept under its type name. Get and
 * Set both read the whole file; Set then changes one entry and writes the whole file back. A file
 * is looked up by document GUID first, then by the document's name with invalid file-name
 * characters removed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.EltadorSettings;
using Eltador.FileSystem;
using Newtonsoft.Json.Linq;

namespace Eltador.ViewModels.Collaboration
{
    public class CollaborationLocalSettingsStore
    {
        private const string SettingsFolder = "Collaboration";
        private readonly IFileSystemProvider _fileSystemProvider;

        private readonly string _storageBasePath;
        /// <summary>
        /// Builds a character class matching any character not allowed in a file name. Regex.Escape
        /// keeps any regex metacharacters among them literal.
        /// </summary>
        private static readonly string InvalidCharsRegex = "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]";

        public CollaborationLocalSettingsStore(IFileSystemProvider fileSystemProvider, ICadEnvironment cadEnvironment,
            IApplicationDirectories applicationDirectories)
        {
            _fileSystemProvider = fileSystemProvider;
            _storageBasePath = Path.Combine(applicationDirectories.UserDocuments,"Settings", SettingsFolder, cadEnvironment.HostBrandName);
        }

        public T Get<T>(Guid guid, ICadDocument document) where T : ISingleValueObject, new()
        {
            var settings = ParseSettings(guid, document);
            var settingName = typeof(T).Name;

            // A missing key, or a missing or unreadable file, gives a new T with its default
            // values.
            return settings.ContainsKey(settingName) ? settings[settingName].ToObject<T>() : new T();
        }

        public void Set<T>(Guid guid, ICadDocument document, T setting) where T : ISingleValueObject, new()
        {
            var settings = ParseSettings(guid, document);
            // Set always writes to the GUID path, even when the settings were read from the name
            // path. Later reads then find the GUID file first, and the name-based file is left
            // untouched.
            settings[typeof(T).Name] = JToken.FromObject(setting);

            var path = DocumentSettingsPath(guid);
            // The directory is created first because the brand folder may not exist before the
            // first save.
            _fileSystemProvider.CreateDirectory(Path.GetDirectoryName(path));
            _fileSystemProvider.WriteAllText(path, settings.ToString());
        }

        private JObject ParseSettings(Guid guid, ICadDocument document)
        {
            // The first instance should always set a guid. If we do not find a match, the settings
            // are probably set with a previous version, which used the document's name as the key instead of the guid.
            var settingsPath = DocumentSettingsPath(guid);
            if (!_fileSystemProvider.Exists(settingsPath))
                settingsPath = DocumentSettingsPath(document);

            if (_fileSystemProvider.Exists(settingsPath))
            {
                try
                {
                    using var stream = _fileSystemProvider.OpenRead(settingsPath);
                    using var reader = new StreamReader(stream);
                    return JObject.Parse(reader.ReadToEnd());
                }
                catch
                {
                    // Ignored.
                }
            }

            return new JObject();
        }

        private string DocumentSettingsPath(Guid guid)
        {
            return Path.Combine(_storageBasePath, $"{guid}.json");
        }

        private string DocumentSettingsPath(ICadDocument document)
        {
            // For example, a document named "A/B" maps to "AB.json". Different names can therefore
            // share one file.
            var documentName = Regex.Replace(document.Name, InvalidCharsRegex, "");
            return Path.Combine(_storageBasePath, documentName + ".json");
        }
    }
}
