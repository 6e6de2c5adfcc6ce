/*
 * Holds the current observable settings data, loads defaults or supplied settings scoped by
 * setting types, retrieves user profile settings and saves general settings.
 */
using System.Collections.Generic;
using System;

namespace Eltador.EltadorSettings;

public interface ISettingsDataProvider
{
    ObservableSettingsData CurrentSettingsData { get; }
    void LoadDefaults(ISet<Type> settingsScope);
    void LoadSettings(SettingsChangeType changeType, SettingsData settings, ISet<Type> settingsScope = null);
    SettingsData RetrieveUserProfileSettings();
    void SaveGeneralSettings();

    event EventHandler<SettingsChangedEventArgs> SettingsDataChanged;
}
