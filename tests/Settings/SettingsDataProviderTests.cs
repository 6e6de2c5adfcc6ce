/*
 * Tests the settings data provider against a user settings file written before it is resolved. It
 * covers loading values, raising change events, applying presets and defaults per group, and
 * saving only the general group. It also covers falling back to defaults on unreadable JSON and
 * removing installer-configurable entries when a flag file is present. The reload check builds a
 * second provider by hand so it reads the file afresh.
 */
using Microsoft.Extensions.Logging;
using Eltador.EltadorSettings;
using Newtonsoft.Json.Linq;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

public class SettingsDataProviderTests : ContainerTestBase
{
    [Fact]
    public void KeepsTheCurrentSettingsAndAnnouncesChanges()
    {
        // The file is written before the provider is resolved, so the provider starts from its
        // values.
        WriteUserSettings("""{"Settings":{"FieldOfView":75.0}}""");
        var provider = Resolve<ISettingsDataProvider>();
        var events = new List<SettingsChangedEventArgs>();
        provider.SettingsDataChanged += (_, e) => events.Add(e);

        // Resolving the concrete type gives the same instance as the interface.
        Assert.Same(provider, Resolve<SettingsDataProvider>());
        Assert.Equal(75f, provider.CurrentSettingsData.GetValue<Setting.FieldOfView, float>());

        // A single SetValue is expected to raise exactly one User event naming only FieldOfView.
        provider.CurrentSettingsData.SetValue<Setting.FieldOfView, float>(80f);

        var change = Assert.Single(events);
        Assert.Equal(SettingsChangeType.User, change.ChangeType);
        Assert.Equal([typeof(Setting.FieldOfView)], change.ChangedSettings);
    }

    [Fact]
    public void LoadingSettingsRaisesOneEventAndNoneWhenNothingDiffers()
    {
        var provider = Resolve<ISettingsDataProvider>();
        var events = new List<SettingsChangedEventArgs>();
        provider.SettingsDataChanged += (_, e) => events.Add(e);
        var preset = new SettingsData();
        preset.Set(new Setting.FieldOfView { Value = 60f });
        preset.Set(new Setting.SunPower { Value = 10f });

        provider.LoadSettings(SettingsChangeType.PresetLoad, preset, SettingsGroups.Visual);
        // The second load matches the current values, so it raises no event. The single event
        // names both settings changed by the first load.
        provider.LoadSettings(SettingsChangeType.PresetLoad, preset, SettingsGroups.Visual);

        var change = Assert.Single(events);
        Assert.Equal(SettingsChangeType.PresetLoad, change.ChangeType);
        // Both sides are ordered by name, so the order of ChangedSettings doesn't affect the
        // check.
        Assert.Equal(
            new[] { typeof(Setting.FieldOfView), typeof(Setting.SunPower) }.OrderBy(t => t.Name),
            change.ChangedSettings.OrderBy(t => t.Name));
        Assert.Equal(60f, provider.CurrentSettingsData.GetValue<Setting.FieldOfView, float>());
    }

    [Fact]
    public void LoadingDefaultsRestoresTheDefaultValuesOfTheScope()
    {
        WriteUserSettings("""{"Settings":{"FieldOfView":75.0,"MouseSpeedMultiplier":3.0}}""");
        var provider = Resolve<ISettingsDataProvider>();

        // Only the Visual group is reset: FieldOfView returns to its default, while
        // MouseSpeedMultiplier keeps the 3 read from the file.
        provider.LoadDefaults(SettingsGroups.Visual);

        Assert.Equal(new Setting.FieldOfView().DefaultValue, provider.CurrentSettingsData.GetValue<Setting.FieldOfView, float>());
        Assert.Equal(3f, provider.CurrentSettingsData.GetValue<Setting.MouseSpeedMultiplier, float>());
    }

    [Fact]
    public void SavesTheGeneralSettingsSoTheyLoadBackWithTheSameValues()
    {
        WriteUserSettings("""{"Settings":{"MouseSpeedMultiplier":1.0,"FieldOfView":42.0}}""");
        var provider = Resolve<ISettingsDataProvider>();
        provider.CurrentSettingsData.SetValue<Setting.MouseSpeedMultiplier, float>(3f);
        provider.CurrentSettingsData.SetValue<Setting.Language, string>("de-DE");
        provider.CurrentSettingsData.SetValue<Setting.StereoMode, Eltador.BasicTypes.StereoMode>(Eltador.BasicTypes.StereoMode.VR_SBS);
        provider.CurrentSettingsData.SetValue<Setting.FieldOfView, float>(99f);

        // Only the general group is written. FieldOfView at 99 is visual, so the file keeps 42.
        provider.SaveGeneralSettings();

        // A second provider (as after a restart) reads the saved file.
        var reloaded = new SettingsDataProvider(Resolve<SettingsSerializer>(), Resolve<Eltador.FileSystem.IFileSystemProvider>(),
            Resolve<IApplicationDirectories>(), Resolve<ILogger>()).CurrentSettingsData;
        Assert.Equal(3f, reloaded.GetValue<Setting.MouseSpeedMultiplier, float>());
        Assert.Equal("de-DE", reloaded.GetValue<Setting.Language, string>());
        Assert.Equal(Eltador.BasicTypes.StereoMode.VR_SBS, reloaded.GetValue<Setting.StereoMode, Eltador.BasicTypes.StereoMode>());
        // A visual value is not a general one: the file's own value is kept.
        Assert.Equal(42f, reloaded.GetValue<Setting.FieldOfView, float>());
        foreach (var type in SettingsGroups.General)
        {
            // Every general setting must read back equal to the value the first provider held.
            Assert.Equal(provider.CurrentSettingsData.GetSettingByType(type), reloaded.GetSettingByType(type));
        }
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesTheDefaults()
    {
        WriteUserSettings("{ not json");

        var provider = Resolve<ISettingsDataProvider>();

        // The broken JSON gives an empty profile, so every value falls back to its default,
        // FieldOfView included.
        Assert.Empty(provider.RetrieveUserProfileSettings().AllData);
        Assert.Equal(new Setting.FieldOfView().DefaultValue, provider.CurrentSettingsData.GetValue<Setting.FieldOfView, float>());
    }

    [Fact]
    public void RemovesInstallerConfigurableSettingsWhenTheInstallerAsks()
    {
        WriteUserSettings("""{"Settings":{"Language":"de","Telemetry":"PERSONAL","FieldOfView":75.0}}""");
        // The flag file sits under App/ChaosUserData in RootFolder, and its presence triggers the
        // removal when the provider is created.
        var flag = Path.Combine(RootFolder, "App", "ChaosUserData", ".DeleteInstallerConfigurableUserSettings");
        Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
        File.WriteAllText(flag, "");

        var provider = Resolve<ISettingsDataProvider>();

        // The flag is consumed: the file is deleted, Language and Telemetry are removed from the
        // settings file, and only FieldOfView is left.
        Assert.False(File.Exists(flag));
        var settings = (JObject)JObject.Parse(File.ReadAllText(UserSettingsFile))["Settings"]!;
        Assert.Equal(["FieldOfView"], settings.Properties().Select(p => p.Name));
        Assert.Equal(75f, provider.CurrentSettingsData.GetValue<Setting.FieldOfView, float>());
        // Language no longer has an explicit value, so it falls back instead of keeping "de".
        Assert.False(provider.CurrentSettingsData.HasExplicitValue<Setting.Language>());
    }

    [Fact]
    public void KeepsTheSettingsFileWithoutTheInstallerFlag()
    {
        const string json = """{"Settings":{"Language":"de","FieldOfView":75.0}}""";
        WriteUserSettings(json);

        var provider = Resolve<ISettingsDataProvider>();

        // Without the flag, the file text is unchanged character for character and Language keeps
        // "de".
        Assert.Equal(json, File.ReadAllText(UserSettingsFile));
        Assert.Equal("de", provider.CurrentSettingsData.GetValue<Setting.Language, string>());
    }
}
