/*
 * Supplies the loading screen's background and foreground image URIs. It uses a custom background
 * from the CustomLoadingScreenFile setting when that value is usable, and the built-in images
 * otherwise. The getters re-read the setting and check the file every time they run. A change to
 * that setting raises notifications for all three dependent properties so that bindings query them
 * again.
 */
using System;
using Eltador.EltadorSettings;
using Eltador.FileSystem;

namespace Eltador.ViewModels.Renderer;

public class LoadingPanelViewModel : ObservableObject
{
    private readonly ObservableSettingsData _settingsData;
    private readonly IFileSystemProvider _fileSystemProvider;

    public static readonly Uri DefaultLoadingBackgroundPath = new("avares://Eltador.Views/Resources/loadingscreen_background.png");
    public static readonly Uri DefaultLoadingForegroundPath = new("avares://Eltador.RendererHost/eltador_logo_loading.png");

    public string EltadorVersion { get; }

    /// <summary>
    /// True only while the default background is in use, so the version text is hidden whenever a
    /// custom loading screen is shown.
    /// </summary>
    public bool ShowEltadorVersion => BackgroundPath == DefaultLoadingBackgroundPath;

    public LoadingPanelViewModel(SettingsDataProvider settingsProvider, IFileSystemProvider fileSystemProvider, IVersionReader versionReader)
    {
        _fileSystemProvider = fileSystemProvider;
        _settingsData = settingsProvider.CurrentSettingsData;
        // The handler is registered through WeakEventHandler.Build together with a callback that
        // removes it again; OnSettingChanged ignores every setting other than the custom loading
        // screen file.
        _settingsData.SettingChanged += WeakEventHandler.Build<SettingChangedEventArgs>(OnSettingChanged, this, h => _settingsData.SettingChanged -= h);

        EltadorVersion = versionReader.ReadTechnicalVersion();
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        if (e.SettingType != typeof(Setting.CustomLoadingScreenFile))
        {
            return;
        }

        RaisePropertyChanged(nameof(BackgroundPath));
        RaisePropertyChanged(nameof(ForegroundPath));
        RaisePropertyChanged(nameof(ShowEltadorVersion));
    }

    public Uri? BackgroundPath
    {
        get
        {
            if (TryGetCustomLoadingScreen(out var loadingScreenFilePath))
            {
                return loadingScreenFilePath;
            }

            return DefaultLoadingBackgroundPath;
        }
    }

    public Uri? ForegroundPath
    {
        get
        {
            // Shares the background's test, so a custom background and the default foreground
            // never appear together.
            if (TryGetCustomLoadingScreen(out _))
            {
                // disable foreground image for custom loading screens
                return null;
            }

            return DefaultLoadingForegroundPath;
        }
    }

    /// <summary>
    /// Succeeds only when the setting is non-blank, parses as an absolute URI and names an existing
    /// file. If parsing succeeds but the file is missing, the out value is set yet false is
    /// returned, and both getters then fall back to the defaults.
    /// </summary>
    private bool TryGetCustomLoadingScreen(out Uri? loadingScreenPath)
    {
        var customLoadingScreenFile = _settingsData.GetValue<Setting.CustomLoadingScreenFile, string>();

        if (string.IsNullOrWhiteSpace(customLoadingScreenFile))
        {
            loadingScreenPath = null;
            return false;
        }

        // A relative path cannot form an absolute Uri, so the default images are used instead.
        if (!Uri.TryCreate(customLoadingScreenFile, UriKind.Absolute, out loadingScreenPath))
        {
            return false;
        }

        return _fileSystemProvider.Exists(customLoadingScreenFile);
    }
}
