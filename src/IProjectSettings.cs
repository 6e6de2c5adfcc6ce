using System;
using System.Collections.Generic;
using System.ComponentModel;
using Eltador.EltadorSettings;
using Eltador.License;

namespace Eltador.ViewModels;

/// <summary>
///     Stores user configured parameters required for the start.
/// </summary>
public interface IProjectSettings : INotifyPropertyChanged
{
    /// <summary>
    ///     Gets the user configured web proxy settings for the application.
    /// </summary>
    WebProxySettings WebProxySettings { get; }

    /// <summary>
    ///     Gets or sets whether we want to use the main webservices endpoint or a specific one for this project.
    /// </summary>
    PluginEndpointType WebservicesEndpoint { get; set; }

    /// <summary>
    ///     Gets or sets the V2 endpoint for this project.
    /// </summary>
    string? VerasEndpoint { get; set; }

    /// <summary>
    ///     Gets whether usage reporting is active.
    /// </summary>
    [Obsolete("Use Setting.SendPersonalizedUsageData instead. This property can be removed from Eltador 3.2 or later")]
    bool UsageReportingActive { get; }

    /// <summary>
    ///     Gets or sets whether this install is set to alpha user mode.
    /// </summary>
    bool IsAlphaUser { get; set; }

    /// <summary>
    ///     Gets or sets the name for optional user feedback.
    /// </summary>
    string FeedbackName { get; set; }

    /// <summary>
    ///     Gets or sets the email for optional user feedback.
    /// </summary>
    string FeedbackEmail { get; set; }

    /// <summary>
    ///     Gets whether current install needs developer features or not.
    /// </summary>
    bool IsDeveloper { get; }

    /// <summary>
    ///     Gets or sets whether we want to load additional user configurations during startup. [Default = True]
    /// </summary>
    bool PrioritizePreConfigDuringStartup { get; set; }

    /// <summary>
    ///     Gets or sets whether we want to show the critical graphics driver warning window or not.
    /// </summary>
    bool SuppressCriticalGraphicsDriverWarning { get; set; }

    /// <summary>
    ///     Gets or sets whether we want to show the document warning window or not.
    /// </summary>
    bool ShowDocumentsWarning { get; set; }

    /// <summary>
    ///     Gets or sets whether we want to show the first steps window or not.
    /// </summary>
    bool ShowFirstStepsWindow { get; set; }

    /// <summary>
    ///     Gets if we want to show the expiration window or not.
    /// </summary>
    bool ShowLicenseExpirationWindow { get; set; }

    /// <summary>
    ///     Gets or sets if the customer satisfaction window should show up or not.
    /// </summary>
    bool ShowCustomerSatisfactionSurvey { get; set; }

    /// <summary>
    ///     Gets or sets the date when the user sends the customer satisfaction survey.
    /// </summary>
    bool SurveyAnswered { get; set; }

    /// <summary>
    ///     Gets or sets the date when the customer satisfaction window is suppressed until.
    /// </summary>
    DateTime SurveySuppressDate { get; set; }

    /// <summary>
    ///     Gets or sets the loglevel.
    /// </summary>
    LogLevel LogLevel { get; set; }

    /// <summary>
    ///     Gets or sets whether the close prompt is enabled or not.
    ///     If the user enables "Don't show again" on the close prompt popup, this property is set to false.
    /// </summary>
    bool LightPresetClosePromptEnabled { get; set; }

    /// <summary>
    ///     Gets the last path used for the given key.
    /// </summary>
    string GetLastUsedPath(string key);

    /// <summary>
    ///     Sets the last path used for the given key.
    /// </summary>
    void SetLastUsedPath(string key, string path);

    /// <summary>
    ///     The list of update versions that should be ignored.
    /// </summary>
    IReadOnlySet<string> SkippedVersions { get; }

    /// <summary>
    ///     Add a version to the set of versions to skip.
    /// </summary>
    /// <param name="version">The version.</param>
    void AddSkippedVersion(string version);

    /// <summary>
    ///     Saves the latest changes to the file system.
    /// </summary>
    void Save();

    /// <summary>
    ///     Indicates that the settings have been saved to disk.
    /// </summary>
    event EventHandler Saved;

    /// <summary>
    ///     Indicates that a setting has changed.
    /// </summary>
    event EventHandler<ProjectSettingChangedEventArgs> SettingChanged;
}
