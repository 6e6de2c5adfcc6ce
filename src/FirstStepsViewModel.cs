/*
 * Builds the text for the first-steps window and exposes a "do not show again" flag that is backed
 * by project settings. The constructor first picks a localized resource set from the host CAD and
 * the OS. It then reads the add-to-workspace strings in the active language and formats the
 * welcome text with the technical version. DoNotShowAgain is the inverse of ShowFirstStepsWindow
 * and saves the settings on every set. A subscription to that one setting re-raises the flag when
 * the setting changes elsewhere.
 */
using System;
using Eltador.Cad;
using Eltador.EltadorSettings.Localization;
using Eltador.Localization;

namespace Eltador.ViewModels;

public class FirstStepsViewModel : ObservableObject
{
    private readonly IProjectSettings _projectSettings;

    public string WelcomeMessage { get; }

    public bool DoNotShowAgain
    {
        get => !_projectSettings.ShowFirstStepsWindow;
        set
        {
            _projectSettings.ShowFirstStepsWindow = !value;
            // Every assignment persists immediately, even when the value is unchanged.
            _projectSettings.Save();
            RaisePropertyChanged();
        }
    }

    public string AddToWorkspaceTitle { get; }

    public string AddToWorkspaceBody { get; }

    public FirstStepsViewModel(IProjectSettings projectSettings, ICadEnvironment cadEnvironment, ILanguagesProvider languagesProvider, IVersionReader versionReader)
    {
        _projectSettings = projectSettings;
        // The subscription is filtered to ShowFirstStepsWindow, so only that setting re-raises
        // DoNotShowAgain.
        PropertyChangedWeakEventManager.AddHandler(_projectSettings, OnShowFirstStepsChanged, this, nameof(IProjectSettings.ShowFirstStepsWindow));
        // SketchUp uses the same resources on macOS and Windows and throws on any other OS;
        // unlisted hosts throw as well.
        var resourceManager = cadEnvironment.HostCad switch
        {
            HostCad.Vectorworks => Vectorworks.ResourceManager,
            HostCad.Archicad => Archicad.ResourceManager,
            HostCad.SketchUp =>
                OperatingSystem.IsMacOS() ? SketchUp.ResourceManager
                : OperatingSystem.IsWindows() ? SketchUp.ResourceManager
                : throw new NotImplementedException(),
            HostCad.Rhino => Localization.Rhino.ResourceManager,
            HostCad.Revit => Localization.Revit.ResourceManager,
            _ => throw new NotImplementedException()
        };

        AddToWorkspaceTitle = resourceManager.GetString("FirstSteps.AddToWorkspace.Title", languagesProvider.ActiveLanguage);
        // SketchUp on macOS gets the Body.MacOS key and SketchUp on Windows gets Body.Windows;
        // every other host gets the plain Body key.
        AddToWorkspaceBody = resourceManager.GetString(
            OperatingSystem.IsMacOS() && cadEnvironment.HostCad == HostCad.SketchUp
                ? "FirstSteps.AddToWorkspace.Body.MacOS"
                : OperatingSystem.IsWindows() && cadEnvironment.HostCad == HostCad.SketchUp
                    ? "FirstSteps.AddToWorkspace.Body.Windows"
                    : "FirstSteps.AddToWorkspace.Body", languagesProvider.ActiveLanguage);

        WelcomeMessage = string.Format(Help.FirstSteps_Welcome_Text, versionReader.ReadTechnicalVersion());
    }

    private void OnShowFirstStepsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(DoNotShowAgain));
    }
}
