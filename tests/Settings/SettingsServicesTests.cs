/*
 * Covers services built on the settings data: the updater that pushes a settings group to the
 * renderer, and the skybox file validator. It also covers the language provider fed by the host's
 * culture and the conversion of a screenshot resolution choice into output pixels. Renderer values
 * are read back per instance and setting name.
 */
using System.Globalization;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Converter;
using Eltador.EltadorSettings.Localization;
using Eltador.RendererApi;
using SkiaSharp;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

public class SettingsServicesTests : ContainerTestBase
{
    [Fact]
    public void PushesTheCameraSettingsToTheRenderer()
    {
        var settings = Resolve<ISettingsDataProvider>().CurrentSettingsData;
        settings.SetValue<Setting.FieldOfView, float>(75f);
        settings.SetValue<Setting.ProjectionMode, ProjectionModes>(ProjectionModes.Orthographic);

        // Only the Visual_Camera group is applied, so FieldOfView and ProjectionMode reach the
        // renderer while SunPower does not.
        Resolve<IRendererSettingsUpdater>().ApplySettings(SettingsGroups.Visual_Camera);

        var renderer = Resolve<IRendererSettings>();
        var instance = Resolve<IEltadorInstance>();
        Assert.True(((RendererSettings)renderer).TryGet(instance, nameof(Setting.FieldOfView), out var fieldOfView));
        Assert.Equal(75f, fieldOfView);
        Assert.True(((RendererSettings)renderer).TryGet(instance, nameof(Setting.ProjectionMode), out var projection));
        Assert.Equal(ProjectionModes.Orthographic, projection);
        Assert.False(((RendererSettings)renderer).TryGet(instance, nameof(Setting.SunPower), out _));
    }

    [Fact]
    public void ValidatesASkyboxFile()
    {
        var validator = Resolve<SkyboxValidator>();
        var skybox = Path.Combine(RootFolder, "sky.png");
        var square = Path.Combine(RootFolder, "square.png");
        WritePng(skybox, 64, 32);
        WritePng(square, 32, 32);

        // The 64 by 32 image passes, while the square image and an empty path fail.
        Assert.True(validator.ValidateSkyboxFile(skybox));
        Assert.False(validator.ValidateSkyboxFile(square));
        Assert.False(validator.ValidateSkyboxFile(""));
    }

    /// <summary>
    /// Uses the same PNG encoding as the content tests' helper, but takes a full path instead of a
    /// name.
    /// </summary>
    private static void WritePng(string path, int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    [Fact]
    public void ProvidesTheHostsUiLanguage()
    {
        var languages = Resolve<ILanguagesProvider>();

        Assert.Equal(Resolve<CultureInfo>(), languages.ActiveLanguage);
        // The host's culture is the only supported language, and switching languages is refused
        // with NotSupportedException.
        Assert.Equal([languages.ActiveLanguage], languages.SupportedLanguages);
        Assert.Throws<NotSupportedException>(() => languages.SetActiveLanguage("de-DE"));
    }

    /// <summary>
    /// Presets ignore x and y. For CUSTOM with a height of 0, the height comes from the aspect,
    /// e.g. 1600 / 2.0 = 800. With aspect 0.1, 1000 / 0.1 = 10000 comes out as 8192 high and 819
    /// wide (8192 × 0.1 = 819.2). With aspect 4.0, 600 by 150 comes out as 2000 by 500, the same
    /// 4:1 ratio.
    /// </summary>
    [Theory]
    [InlineData(ScreenshotResolution.SVGA, 0u, 0u, null, 1024u, 768u)]
    [InlineData(ScreenshotResolution.FULL_HD, 0u, 0u, null, 1920u, 1080u)]
    [InlineData(ScreenshotResolution.CUSTOM, 1000u, 700u, null, 1000u, 700u)]
    [InlineData(ScreenshotResolution.CUSTOM, 1600u, 0u, 2.0, 1600u, 800u)]
    [InlineData(ScreenshotResolution.CUSTOM, 1000u, 0u, 0.1, 819u, 8192u)]
    [InlineData(ScreenshotResolution.CUSTOM, 600u, 0u, 4.0, 2000u, 500u)]
    public void ComputesTheScreenshotOutputResolution(ScreenshotResolution resolution, uint x, uint y, double? aspect, uint expectedX, uint expectedY)
    {
        var result = SettingsResolutionConverter.ConvertResolution(resolution, x, y, aspect);

        Assert.Equal((expectedX, expectedY), (result.Item1, result.Item2));
    }

    [Fact]
    public void TheViewportResolutionIsLeftToTheViewport()
    {
        // The viewport-based choice yields null, leaving the size to the viewport.
        Assert.Null(SettingsResolutionConverter.ConvertResolution(ScreenshotResolution.VIEWPORT_AS_BASE, 1, 1, 1.0));
    }
}
