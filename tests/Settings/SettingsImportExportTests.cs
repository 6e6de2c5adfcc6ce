/*
 * Tests importing and exporting settings presets through SettingsImporterExporter. It covers JSON
 * presets, refusal of wrong files, round trips of exported data, export of the current visual
 * settings, and conversion of the older XML layout. Inputs are written under RootFolder. Results
 * are read through a helper that fails with the name of any missing setting.
 */
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

public class SettingsImportExportTests : ContainerTestBase
{
    private string WriteFile(string name, string content)
    {
        // Writes the text under RootFolder and returns the full path for the importer.
        var path = Path.Combine(RootFolder, name);
        File.WriteAllText(path, content);
        return path;
    }

    private static T Value<T>(SettingsData data) where T : ISingleValueObject
    {
        // Asserts the setting is present, naming its type in the failure message, before returning
        // it.
        Assert.True(data.TryGetValue(out T setting), typeof(T).Name + " missing");
        return setting;
    }

    [Fact]
    public void ImportsAPresetFileAndForcesPerspectiveForTwoPointPerspective()
    {
        var file = WriteFile("preset.json",
            """{"Settings":{"TwoPointPerspectiveEnabled":true,"ProjectionMode":"Orthographic","FieldOfView":65.5,"HorizonSource":"[Skybox]"}}""");

        var data = Resolve<SettingsImporterExporter>().Import(file);

        // With two-point perspective on, the projection is forced to Perspective, overriding the
        // Orthographic given in the file.
        Assert.Equal(ProjectionModes.Perspective, Value<Setting.ProjectionMode>(data).Value);
        Assert.Equal(65.5f, Value<Setting.FieldOfView>(data).Value);
        Assert.Equal("[Skybox]", Value<Setting.HorizonSource>(data).Value);
    }

    /// <summary>
    /// Each row must throw ArgumentException: a .txt file, a .JSON name in capitals with an empty
    /// Settings object, and JSON cut off mid-object.
    /// </summary>
    [Theory]
    [InlineData("preset.txt", "{}")]
    [InlineData("preset.JSON", """{"Settings":{}}""")]
    [InlineData("broken.json", "{ \"Settings\": ")]
    public void RefusesAFileOfAnotherKindOrThatIsNotJson(string name, string content)
    {
        var file = WriteFile(name, content);

        Assert.Throws<ArgumentException>(() => Resolve<SettingsImporterExporter>().Import(file));
    }

    [Fact]
    public void ExportsAPresetThatImportsBackWithTheSameValues()
    {
        var importerExporter = Resolve<SettingsImporterExporter>();
        var data = new SettingsData();
        data.Set(new Setting.FieldOfView { Value = 72.25f });
        data.Set(new Setting.RenderQuality { Value = RenderQuality.EPIC });
        data.Set(new Setting.HorizonSource { Value = "mountains" });
        // The values cover a float, an enum, a string and an unsigned int, so each kind must
        // survive the JSON round trip.
        data.Set(new Setting.ScreenshotResolutionX { Value = 2048u });
        var file = Path.Combine(RootFolder, "out.json");

        importerExporter.Export(file, data);
        var imported = importerExporter.Import(file);

        // The key sets are compared by name first and then every value, so export followed by
        // import neither loses nor adds a setting.
        Assert.Equal(data.AllData.Keys.OrderBy(t => t.Name), imported.AllData.Keys.OrderBy(t => t.Name));
        foreach (var (type, value) in data.AllData)
        {
            Assert.Equal(value, imported.AllData[type]);
        }
    }

    [Fact]
    public void ExportsTheCurrentVisualSettings()
    {
        var provider = Resolve<ISettingsDataProvider>();
        provider.CurrentSettingsData.SetValue<Setting.SunPower, float>(12f);
        provider.CurrentSettingsData.SetValue<Setting.MouseSpeedMultiplier, float>(3f);
        var file = Path.Combine(RootFolder, "current.json");

        // Only visual settings are exported: SunPower comes back as 12, while MouseSpeedMultiplier
        // is absent.
        Resolve<SettingsImporterExporter>().ExportCurrentSettings(file);
        var imported = Resolve<SettingsImporterExporter>().Import(file);

        Assert.Equal(12f, Value<Setting.SunPower>(imported).Value);
        Assert.False(imported.TryGetValue(out Setting.MouseSpeedMultiplier _));
    }

    /// <summary>
    /// Settings in the older XML layout; {ICON} is replaced with a real file path before the
    /// import.
    /// </summary>
    private const string LegacyXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <SettingsData>
          <CameraLiveUpdate>true</CameraLiveUpdate>
          <RestmodeConvergenceFrames>5</RestmodeConvergenceFrames>
          <PapermodelModeEnabled>true</PapermodelModeEnabled>
          <PaperModelThickness>3</PaperModelThickness>
          <StereoMode>true</StereoMode>
          <FieldOfView>70</FieldOfView>
          <HorizonPlate>grassGround.png</HorizonPlate>
          <HorizonPlateRotation>50</HorizonPlateRotation>
          <CustomIconEnabled>true</CustomIconEnabled>
          <CustomIconFile>{ICON}</CustomIconFile>
          <CustomWindowCaption>Studio</CustomWindowCaption>
          <ScreenshotResolution>_4K</ScreenshotResolution>
          <ScreenshotResolutionX>800</ScreenshotResolutionX>
          <ScreenshotResolutionY>600</ScreenshotResolutionY>
        </SettingsData>
        """;

    [Fact]
    public void ImportsLegacyXmlSettingsWithoutBrandingWhenUnlicensed()
    {
        var horizonFolder = Path.Combine(RootFolder, "App", "Renderer", "Horizon");
        Directory.CreateDirectory(horizonFolder);
        // The horizon plate file is placed in the App/Renderer/Horizon folder so its name can be
        // resolved during the import.
        File.WriteAllBytes(Path.Combine(horizonFolder, "grassGround.png"), [1]);
        // The icon file exists, so the empty branding asserted below comes from the import itself
        // and not from a missing file.
        var icon = WriteFile("icon.png", "icon");
        var file = WriteFile("legacy.xml", LegacyXml.Replace("{ICON}", icon));

        var data = Resolve<SettingsImporterExporter>().Import(file);

        // Expected conversions: the paper-model flag gives WhiteModel with its thickness as
        // outline thickness, and the stereo flag gives VR_SBS. The plate name loses its extension
        // and its rotation of 50 comes in as 180. The _4K preset becomes CUSTOM at 3840 wide, even
        // though the file gives 800.
        Assert.Equal(RenderQuality.DRAFT, Value<Setting.RenderQuality>(data).Value);
        Assert.Equal(RenderingStyle.WhiteModel, Value<Setting.RenderingStyle>(data).Value);
        Assert.Equal(3f, Value<Setting.OutlineThickness>(data).Value);
        Assert.Equal(StereoMode.VR_SBS, Value<Setting.StereoMode>(data).Value);
        Assert.Equal(70f, Value<Setting.FieldOfView>(data).Value);
        Assert.Equal("grassGround", Value<Setting.HorizonSource>(data).Value);
        Assert.Equal(180f, Value<Setting.HorizonRotation>(data).Value, 3);
        Assert.Equal(ScreenshotResolution.CUSTOM, Value<Setting.ScreenshotResolution>(data).Value);
        Assert.Equal(3840u, Value<Setting.ScreenshotResolutionX>(data).Value);
        // The licence stand-in refuses, so the branding stays neutral.
        Assert.Equal("", Value<Setting.CustomIconFile>(data).Value);
        Assert.Equal("", Value<Setting.CustomWindowCaption>(data).Value);
    }

    [Fact]
    public void ImportsALegacyClearHorizonAndDropsAnUnreadableSkybox()
    {
        var file = WriteFile("legacy.xml", """
            <SettingsData Version="11">
              <HorizonPlate>Clear</HorizonPlate>
              <SkyboxFromFile>true</SkyboxFromFile>
              <SkyboxFile>/no/such/skybox.hdr</SkyboxFile>
            </SettingsData>
            """);

        var data = Resolve<SettingsImporterExporter>().Import(file);

        // A plate of Clear becomes the [Clear] source; the skybox file doesn't exist, and the
        // horizon stays [Clear].
        Assert.Equal("[Clear]", Value<Setting.HorizonSource>(data).Value);
    }
}
