/*
 * Checks a setting property created from the current settings data. While locked, its active value
 * can differ from the stored one. Unlocking restores the stored value, and SetToDefault writes the
 * default back to the data.
 */
using Eltador.EltadorSettings;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

public class SettingBindingTests : ContainerTestBase
{
    [Fact]
    public void ABoundSettingLocksAtAValueAndRestoresTheStoredOneWhenUnlocked()
    {
        var data = Resolve<ISettingsDataProvider>().CurrentSettingsData;
        var fieldOfView = data.CreateProperty<Setting.FieldOfView, float>();
        fieldOfView.ActiveValue = 70f;

        fieldOfView.SetLockedState(true, 0f);
        // While locked, the active value follows this assignment, but the serialized and stored
        // values stay at 70.
        fieldOfView.ActiveValue = 5f;

        Assert.Equal(5f, fieldOfView.ActiveValue);
        Assert.Equal(70f, fieldOfView.SerializedValue);
        Assert.Equal(70f, data.GetValue<Setting.FieldOfView, float>());

        fieldOfView.SetLockedState(false, 0f);

        Assert.False(fieldOfView.IsLocked);
        Assert.Equal(70f, fieldOfView.ActiveValue);
        // SetToDefault is expected to report true and to write the default into the underlying
        // data.
        Assert.True(fieldOfView.SetToDefault());
        Assert.Equal(new Setting.FieldOfView().DefaultValue, data.GetValue<Setting.FieldOfView, float>());
    }
}
