using System;
using System.IO;
using Eltador.BasicTypes;
using Eltador.FileSystem;
using Newtonsoft.Json;

namespace Eltador.EltadorSettings
{
    /// <summary>
    /// Class that is used to load and save the state of all settings in a neutral format that can be shared between profiles, users and projects etc.
    /// </summary>
    public class SettingsImporterExporter
    {
        public const string PresetFileExtension = ".json";

        /// <summary>
        /// Provides access to the user profile specific settings data
        /// </summary>
        private ObservableSettingsData CurrentSettingsData => _settingsDataProvider.CurrentSettingsData;

        private readonly ISettingsDataProvider _settingsDataProvider;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly SettingsSerializer _settingsSerializer;
        private readonly ILegacySettingsImporter _legacySettingsImporter;

        public SettingsImporterExporter(
          ISettingsDataProvider settingsDataProvider,
          IFileSystemProvider fileSystemProvider,
          SettingsSerializer settingsSerializer,
          ILegacySettingsImporter legacySettingsImporter)
        {
            _settingsDataProvider = settingsDataProvider;
            _fileSystemProvider = fileSystemProvider;
            _settingsSerializer = settingsSerializer;
            _legacySettingsImporter = legacySettingsImporter;
        }

        /// <summary>
        /// Dispatches on the extension including the dot. The comparison is case-sensitive, so
        /// ".JSON" or ".XML" ends in the ArgumentException below.
        /// </summary>
        public SettingsData Import(string file)
        {
            var extension = Path.GetExtension(file);

            if (extension == PresetFileExtension)
            {
                return ImportPreset(file);
            }

            if (extension == ".xml")
            {
                return _legacySettingsImporter.Import(file);
            }

            throw new ArgumentException("Selected settings file has unsupported file extension.");
        }

        private SettingsData ImportPreset(string file)
        {
            // The read is outside the try, so file errors propagate unchanged. Only
            // JsonReaderException from parsing becomes an ArgumentException.
            var serializedPreset = _fileSystemProvider.ReadAllText(file);
            try
            {
                var settings = _settingsSerializer.Deserialize(serializedPreset);
                // Runs on every JSON import before the data is returned. XML imports skip it.
                SanitizeSettings(settings);

                return settings;
            }
            catch (JsonReaderException readException)
            {
                throw new ArgumentException("Selected settings file is invalid.", readException);
            }
        }

        private void SanitizeSettings(SettingsData settingsData)
        {
            // sanitize settings imported from preset files.
            // If anyone turns this option in the ui and saves a preset, this will tamper it and force it into perspective view.
            // Not exactly a clean solution, but still the best we can do.

            if (settingsData.TryGetValue(out Setting.TwoPointPerspectiveEnabled twoPointPerspective) && twoPointPerspective.Value)
            {
                // Overwrites any ProjectionMode from the file. When two-point perspective is off
                // or absent, the file's projection mode is kept.
                var projectionMode = new Setting.ProjectionMode { Value = ProjectionModes.Perspective };
                settingsData.Set(typeof(Setting.ProjectionMode), projectionMode);
            }
        }

        public void ExportCurrentSettings(string file)
        {
            // Only the visual group is exported, with ownership limited to that group.
            var projection = CurrentSettingsData.GetSettingsProjection(SettingsGroups.Visual);
            var exportData = _settingsSerializer.Serialize(projection);

            _fileSystemProvider.WriteAllText(file, exportData);
        }

        public void Export(string file, SettingsData settings)
        {
            // A single layer is projected so the serializer receives a projection, like the live
            // export above.
            var projection = SettingsProjector.CreateProjectionFromLayers([settings]);
            var exportData = _settingsSerializer.Serialize(projection);

            _fileSystemProvider.WriteAllText(file, exportData);
        }
    }
}
