/*
 * Owns the ObservableSettingsData for the user profile, seeded at construction from a JSON file
 * under the user documents directory. Single changes made through that data are forwarded as
 * SettingsDataChanged events of type User. LoadSettings compares a new layer with the current
 * values and applies it inside a SettingsBatchOperation. That operation holds back the per-setting
 * events and raises one event listing every changed type when it ends. SaveGeneralSettings merges
 * the entries stored in the file with the current General group and writes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Eltador.FileSystem;

namespace Eltador.EltadorSettings
{
    public class SettingsDataProvider : ISettingsDataProvider
    {
        public const string SettingsDirectoryName = "Settings";
        public const string DefaultSettingsFileName = "settings.json";

        /// <summary>This event is called during every change to a settings' value.</summary>
        public event EventHandler<SettingsChangedEventArgs> SettingsDataChanged;

        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly string _userSettingsFile;

        private readonly ILogger _logger;
        private readonly SettingsSerializer _settingsSerializer;
        /// <summary>
        /// This field is non-null only while a SettingsBatchOperation is open.
        /// CurrentSettingsData_OnSettingChanged checks it to hold back per-setting events.
        /// </summary>
        private SettingsBatchOperation _currentSettingsOperation;
        private ObservableSettingsData _currentSettingsData;

        /// <summary>
        /// Provides access to the user profile specific settings data
        /// </summary>
        public ObservableSettingsData CurrentSettingsData => _currentSettingsData;

        public SettingsDataProvider(
            SettingsSerializer settingsSerializer,
            IFileSystemProvider fileSystemProvider,
            IApplicationDirectories applicationDirectories,
            ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _logger = logger;
            // Resolves to UserDocuments/Settings/settings.json, using the platform's path
            // separator.
            _userSettingsFile = Path.Combine(applicationDirectories.UserDocuments, SettingsDirectoryName, DefaultSettingsFileName);

            _settingsSerializer = settingsSerializer;

            // Temporary required to replace bug prone user settings for installer configurable settings.
            InstallerUserSettingsManager.TryDeleteInstallerConfigurableUserSettings(_userSettingsFile, fileSystemProvider, applicationDirectories, logger);

            // The stored file data is the only layer, so a missing or unreadable file yields an
            // empty layer.
            var projection = SettingsProjector.CreateProjectionFromLayers([RetrieveUserProfileSettings()]);
            _currentSettingsData = new ObservableSettingsData(projection);

            // Attach the event handler which will be forwarded once any setting changes via the CurrentSettingsData
            _currentSettingsData.SettingChanged += CurrentSettingsData_OnSettingChanged;
        }

        // SettingData.SettingsChanged is forwarded to provide global access to it.
        private void CurrentSettingsData_OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // we don't want to spam huge amounts of change events while setting up everything.
            if (_currentSettingsOperation == null)
            {
                // Outside a batch, each change becomes its own event of type User that lists just
                // that one setting type.
                SettingsDataChanged?.Invoke(this, new SettingsChangedEventArgs(SettingsChangeType.User, [e.SettingType]));
            }
        }

        /// <summary>
        /// Returns an empty SettingsData when the file is missing. A failure to read or deserialize
        /// is logged at Error level and also yields an empty SettingsData instead of throwing.
        /// </summary>
        public SettingsData RetrieveUserProfileSettings()
        {
            if (!_fileSystemProvider.Exists(_userSettingsFile))
            {
                return new SettingsData();
            }
            try
            {
                var settingsAsJson = _fileSystemProvider.ReadAllText(_userSettingsFile);
                return _settingsSerializer.Deserialize(settingsAsJson);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Unable to load settings file: " + _userSettingsFile, LogLevel.Error);
            }

            return new SettingsData();
        }

        public void LoadDefaults(ISet<Type> settingsScope)
        {
            // We need to use the projection strategy, because the default values are different for local and global settings.
            // To undo any previous changes and show the projects default settings we call LoadSettings with the default settings logically
            var defaultSettings = new SettingsData();
            // An empty layer makes GetChangedSettingsTypes compare each current value in scope
            // with a freshly constructed instance of its type. The change is reported as User.
            LoadSettings(SettingsChangeType.User, defaultSettings, settingsScope);
        }

        public void LoadSettings(SettingsChangeType changeType, SettingsData settings, ISet<Type> settingsScope = null)
        {
            var layersToProject = new List<SettingsData>();

            layersToProject.Add(settings);
            var projection = SettingsProjector.CreateProjectionFromLayers(layersToProject);

            var newSettingsData = projection.SettingsData;
            // Without a scope this is the live projection rather than a copy, so the comparison
            // must run before SetSettingsProjection changes it.
            var currentSettingsData = CurrentSettingsData.GetSettingsProjection().SettingsData;

            var changedSettings = GetChangedSettingsTypes(currentSettingsData, newSettingsData, settingsScope);

            // If no type differs, nothing is applied and no event is raised.
            if (changedSettings.Any())
            {
                // The batch holds back per-setting forwarding while the projection is applied.
                // When disposed it raises one event with all changed types, and the using block
                // disposes it even if SetSettingsProjection throws.
                using (new SettingsBatchOperation(this, new SettingsChangedEventArgs(changeType, changedSettings)))
                {
                    CurrentSettingsData.SetSettingsProjection(projection, settingsScope);
                }
            }
        }

        private ICollection<Type> GetChangedSettingsTypes(
            SettingsData currentSettings,
            SettingsData newSettings,
            ISet<Type> settingsScope)
        {
            var differentTypes = new HashSet<Type>();

            if (settingsScope == null)
            {
                // With no scope given, every type present on either side is checked.
                settingsScope = new HashSet<Type>(currentSettings.AllData.Keys.Concat(newSettings.AllData.Keys));
            }

            foreach (var type in settingsScope)
            {
                if (!HasEqualValue(type))
                {
                    differentTypes.Add(type);
                }
            }

            return differentTypes;

            // A type missing on one side is compared with a new instance of that type. For
            // example, a type found only in newSettings whose value equals new T() is not reported
            // as changed.
            bool HasEqualValue(Type type)
            {
                if (currentSettings.AllData.TryGetValue(type, out var currentSettingsValue))
                {
                    if (newSettings.AllData.TryGetValue(type, out var newSettingsValue))
                    {
                        return Equals(currentSettingsValue, newSettingsValue);
                    }

                    // Activator.CreateInstance needs a public parameterless constructor on the
                    // setting type and throws otherwise.
                    newSettingsValue = (ISingleValueObject)Activator.CreateInstance(type);
                    return Equals(currentSettingsValue, newSettingsValue);
                }
                if (newSettings.AllData.TryGetValue(type, out var value))
                {
                    currentSettingsValue = (ISingleValueObject)Activator.CreateInstance(type);
                    return Equals(currentSettingsValue, value);
                }

                // This point is reached only with an explicit scope that names a type neither side
                // holds. Such a type is treated as unchanged.
                return true;
            }
        }

        public void SaveGeneralSettings()
        {
            // File entries come first and the General group second, so current General values
            // overwrite stored ones while other stored entries are kept.
            var settings = new[] { RetrieveUserProfileSettings(), CurrentSettingsData.GetSettingsProjection(SettingsGroups.General).SettingsData };
            var data = new Dictionary<Type, ISingleValueObject>();
            foreach (var settingsData in settings.SelectMany(sd => sd.AllData))
            {
                data[settingsData.Key] = settingsData.Value;
            }

            var dataAsJsonObject = _settingsSerializer.SerializeToJsonObject(data);

            TrySaveSettingsToUserProfile(dataAsJsonObject.ToJsonString());
        }

        /// <summary>
        /// Creates the Settings directory before writing. Any failure is logged at Error level and
        /// not rethrown, so callers get no signal that the save failed.
        /// </summary>
        private void TrySaveSettingsToUserProfile(string serializedSettings)
        {
            try
            {
                _fileSystemProvider.CreateDirectory(Path.GetDirectoryName(_userSettingsFile));
                _fileSystemProvider.WriteAllText(_userSettingsFile, serializedSettings);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Unable to save settings to " + _userSettingsFile, LogLevel.Error);
            }
        }

        /// <summary>
        /// Scope object for one LoadSettings apply. Construction marks the owner as busy, and
        /// Dispose clears the mark and raises the prepared event.
        /// </summary>
        private class SettingsBatchOperation : IDisposable
        {
            public SettingsDataProvider Owner { get; }
            public SettingsChangedEventArgs EventArgs { get; }

            public SettingsBatchOperation(SettingsDataProvider owner, SettingsChangedEventArgs eventArgs)
            {
                this.Owner = owner;
                this.EventArgs = eventArgs;

                Owner._currentSettingsOperation = this;
            }

            public void Dispose()
            {
                // The marker is cleared before the event is raised, so settings changed by its
                // handlers are forwarded one by one again.
                Owner._currentSettingsOperation = null;
                Owner.SettingsDataChanged?.Invoke(Owner, EventArgs);
            }
        }
    }
}
