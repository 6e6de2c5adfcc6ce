/*
 * Checks small renderer helpers in isolation: the IES profile temp cache, loading-screen choice,
 * help-panel and gridline reactions to renderer state, image-format lookup, field-of-view
 * conversion, navigation switches, camera projection reading and location equality. Each test
 * builds its own RenderHost and disposes it afterwards, so no state carries between tests. Tests
 * that depend on the running renderer call Start on the EltadorInstance first, and they wait with
 * RenderHost.WaitUntilAsync wherever the change arrives asynchronously.
 */
using System.ComponentModel;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Renderer.Help;
using Eltador.ViewModels.VideoRecording;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Render;

public sealed class RendererHelpersTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void WritesEachIesProfileOnceUnderItsNameAndContentHash()
    {
        var cache = _host.Resolve<IesLightCache>();
        byte[] profile = [1, 2, 3];

        // The path is built from the file name and a 64-digit upper-case hex hash of the bytes, so
        // equal content under the same name always maps to the same file.
        var path = cache.WriteIesProfileToTemp(profile, "Spot.ies");
        // The file is deleted before the second call to show that a repeat call returns the
        // remembered path without writing the file again.
        File.Delete(path);
        var again = cache.WriteIesProfileToTemp(profile, "Spot.ies");

        Assert.Equal(path, again);
        Assert.False(File.Exists(again));
        Assert.Matches(@"Spot-[0-9A-F]{64}\.ies$", path);
        // A single different byte changes the hash part, so the path differs.
        Assert.NotEqual(path, cache.WriteIesProfileToTemp([4], "Spot.ies"));
        // An empty name falls back to the "IesProfile" prefix, and this first write for that path
        // does put the bytes on disk.
        var fallback = cache.WriteIesProfileToTemp(profile, "");
        Assert.Matches(@"IesProfile-[0-9A-F]{64}\.ies$", fallback);
        Assert.Equal(profile, File.ReadAllBytes(fallback));
    }

    [Fact]
    public void ShowsACustomLoadingScreenOnlyWhenTheFileExists()
    {
        var panel = _host.Resolve<LoadingPanelViewModel>();
        var settings = _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;
        var image = Path.Combine(_host.Root, "loading.png");

        // The setting names a file that does not exist yet, so the panel keeps the default
        // background and still shows the version.
        settings.SetValue<Setting.CustomLoadingScreenFile, string>(image);
        Assert.Equal(LoadingPanelViewModel.DefaultLoadingBackgroundPath, panel.BackgroundPath);
        Assert.True(panel.ShowEltadorVersion);

        File.WriteAllBytes(image, [0]);
        var changed = new List<string?>();
        panel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Assigning an equal string and then an empty one before the real path makes the final
        // assignment a genuine change of the setting, so the panel evaluates it again now that the
        // file exists.
        settings.SetValue<Setting.CustomLoadingScreenFile, string>(image + "");
        settings.SetValue<Setting.CustomLoadingScreenFile, string>("");
        settings.SetValue<Setting.CustomLoadingScreenFile, string>(image);

        Assert.Contains(nameof(LoadingPanelViewModel.BackgroundPath), changed);
        Assert.Equal(new Uri(image), panel.BackgroundPath);
        Assert.Null(panel.ForegroundPath);
        // A custom screen has no foreground image and hides the version text.
        Assert.False(panel.ShowEltadorVersion);
    }

    [Fact]
    public void ShowsTheDefaultLoadingScreenForARelativeCustomPath()
    {
        var panel = _host.Resolve<LoadingPanelViewModel>();
        var settings = _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;

        // A relative path is rejected even though the file name looks valid, so both default
        // images stay in place.
        settings.SetValue<Setting.CustomLoadingScreenFile, string>(Path.Combine("Images", "loading.png"));

        Assert.Equal(LoadingPanelViewModel.DefaultLoadingBackgroundPath, panel.BackgroundPath);
        Assert.Equal(LoadingPanelViewModel.DefaultLoadingForegroundPath, panel.ForegroundPath);
    }

    [Fact]
    public async Task HidesTheTopViewHelpInTwoPointPerspectiveAndClosesThePanel()
    {
        _host.Resolve<EltadorInstance>().Start();
        var help = _host.Resolve<HelpPanelViewModel>();
        var state = _host.Resolve<HelpPanelState>();
        state.IsExpanded = true;
        var changed = new List<string?>();
        // The handler can run on another thread, so the list is locked both here and in the wait
        // condition.
        help.PropertyChanged += (_, e) => { lock (changed) changed.Add(e.PropertyName); };
        Assert.True(help.TopViewAvailable);

        // Two-point perspective makes the top view unavailable; the change is raised
        // asynchronously, hence the wait below.
        _host.Resolve<IEltadorCameraProjectionState>().SetToProjectionMode(ProjectionModes.TwoPoint);
        await RenderHost.WaitUntilAsync(() => { lock (changed) return changed.Contains(nameof(HelpPanelViewModel.TopViewAvailable)); }, "top view availability");

        Assert.False(help.TopViewAvailable);
        help.CloseHelpPanel();
        Assert.False(state.IsExpanded);
    }

    [Fact]
    public async Task ShowsVideoGridlinesOnlyInTheVideoEditor()
    {
        var eltador = _host.Resolve<EltadorInstance>();
        eltador.Start();
        var gridlines = _host.Resolve<VideoEditorGridlineManager>();
        var application = _host.Resolve<HostApplicationState>();

        gridlines.ShowGridlines = true;
        // The request alone does not reach the renderer outside the video editor mode.
        Assert.False(eltador.State.AreGridLinesShown);

        Assert.True(await application.TryEnterGuiModeAsync(GuiMode.VideoEditor));
        await RenderHost.WaitUntilAsync(() => eltador.State.AreGridLinesShown, "gridlines shown");

        // Switching off takes effect at once, with no wait needed.
        gridlines.ShowGridlines = false;
        Assert.False(eltador.State.AreGridLinesShown);
    }

    [Theory]
    [InlineData(".JPEG", "jpg")]
    [InlineData("tif", "tif")]
    [InlineData("xyz", null)]
    public void FindsTheImageFormatOfAnExtension(string extension, string? expected)
    {
        Assert.Equal(expected, FileFormat.FromExtension(extension)?.Extension);
        Assert.DoesNotContain(FileFormat.Jpg, FileFormat.ScreenshotFormatsSupportingAlphaChannel);
    }

    [Fact]
    public void ConvertsAVerticalFieldOfViewToHorizontal()
    {
        var vertical = new FieldOfView(60, EltadorAPI.FovType.Vertical);

        // Worked example: tan(30°) × 16/9 ≈ 1.0264, atan of that ≈ 45.75°, doubled ≈ 91.49°
        // horizontally; converting back with the same aspect ratio returns 60°.
        var horizontal = vertical.ToHorizontal(16.0 / 9.0);

        Assert.Equal(EltadorAPI.FovType.Horizontal, horizontal.Type);
        Assert.Equal(91.49, horizontal.Degrees, 2);
        Assert.Equal(60, horizontal.ToVertical(16.0 / 9.0).Degrees, 6);
    }

    [Fact]
    public void TurnsRendererNavigationMethodsOnAndOff()
    {
        var eltador = _host.Resolve<EltadorInstance>();
        eltador.Start();
        using var api = eltador.BeginApiScope();

        RendererNavigationController.SetNavigationMethodAvailability(api, RendererNavigationMethod.Teleport, false);
        RendererNavigationController.SetNavigationMethodAvailability(api, RendererNavigationMethod.Lookaround, true);

        api.TryGetSettingsApi(out var settings);
        // The settings are "disable" flags, so availability is stored inverted: Teleport off gives
        // "1" and Lookaround on gives "0".
        settings.GetSettingsValue("sp_disableTeleport", out var teleport);
        settings.GetSettingsValue("sp_disableLookaround", out var lookaround);
        Assert.Equal(("1", "0"), (teleport, lookaround));
    }

    [Theory]
    [InlineData(true, EltadorAPI.ProjectionType.Fisheye, false, true, ProjectionModes.Panorama)]
    [InlineData(true, EltadorAPI.ProjectionType.Mono, true, true, ProjectionModes.TwoPoint)]
    [InlineData(false, EltadorAPI.ProjectionType.Mono, false, true, ProjectionModes.OnePoint)]
    [InlineData(false, EltadorAPI.ProjectionType.Mono, null, false, ProjectionModes.Perspective)]
    public void ReadsTheProjectionModeOfARendererCamera(bool setType, EltadorAPI.ProjectionType type, bool? twoPoint, bool known, ProjectionModes expected)
    {
        var camera = new EltadorAPI.CameraParams();
        if (setType)
            camera.ProjectionType = type;
        if (twoPoint is { } value)
            camera.TwoPoint = value;

        Assert.Equal(known, camera.TryGetProjectionMode(out var mode));
        Assert.Equal(expected, mode);
        // Once both fields are removed, the mode can never be read, whatever the case set up.
        Assert.False(camera.WithoutFields(EltadorAPI.CameraFlags.ProjectionType | EltadorAPI.CameraFlags.TwoPoint).TryGetProjectionMode(out _));
    }

    [Fact]
    public void ComparesLocationsByPositionNorthAndTimeZoneOnly()
    {
        var comparer = _host.Resolve<LatitudeLongitudeNorthAngleEqualityComparer>();
        var home = new ProjectLocation { Name = "Home", Latitude = 48.2, Longitude = 16.4, NorthAngle = 10, TimeZone = 1 };

        // Only the Name differs here, and the comparer ignores it.
        Assert.True(comparer.Equals(home, new ProjectLocation { Name = "Office", Latitude = 48.2, Longitude = 16.4, NorthAngle = 10, TimeZone = 1 }));
        // A north angle that differs by one degree is enough to make the locations unequal.
        Assert.False(comparer.Equals(home, new ProjectLocation { Name = "Home", Latitude = 48.2, Longitude = 16.4, NorthAngle = 11, TimeZone = 1 }));
        Assert.False(comparer.Equals(home, null!));
    }
}
