/*
 * Checks the screenshot hot key view model against the current settings data. A registered key
 * stroke is stored as a modifier value and a physical key value, and a reset clears the key. The
 * display text switches between the formatted stroke, the unbound text and the key prompt.
 */
using Eltador.EltadorSettings;
using Eltador.Hotkeys;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

public class InputSettingsTests : ContainerTestBase
{
    /// <summary>
    /// Looked up on each access, so it reads whatever settings data the provider currently holds.
    /// </summary>
    private ObservableSettingsData Data => Resolve<ISettingsDataProvider>().CurrentSettingsData;

    [Fact]
    public void TheScreenshotHotKeyIsStoredAsTwoSettingsAndShown()
    {
        var input = Resolve<InputSettingsViewModel>();
        var hotKey = input.ScreenshotHotKeyViewModel;
        var stroke = new KeyStroke(ModifierKeys.Control | ModifierKeys.Shift, 80);

        hotKey.RegisterHotKey(stroke);

        Assert.Equal((int)(ModifierKeys.Control | ModifierKeys.Shift), Data.GetValue<Setting.ScreenshotHotKeyModifierKeys, int>());
        Assert.Equal(80, Data.GetValue<Setting.ScreenshotHotKeyPurePhysicalKey, int>());
        Assert.Equal(HotKeyFormatter.FormatLocalizedKey(stroke), hotKey.DisplayText);

        // Reset stores 0 as the physical key, which the display shows as unbound.
        hotKey.ResetHotKey();

        Assert.Equal(0, Data.GetValue<Setting.ScreenshotHotKeyPurePhysicalKey, int>());
        Assert.Equal(Eltador.Localization.GeneralSettings.Hotkey_Unbound_Name, hotKey.DisplayText);
    }

    [Fact]
    public void AnEmptyKeySelectionShowsThePrompt()
    {
        var hotKey = Resolve<InputSettingsViewModel>().ScreenshotHotKeyViewModel;

        // No modifiers with key 0 count as an empty selection.
        hotKey.UpdateDisplayTextFromActiveSelection(new KeyStroke(ModifierKeys.None, 0));

        Assert.Equal(Eltador.Localization.GeneralSettings.Hotkey_KeyPrompt_Name, hotKey.DisplayText);
    }
}
