/*
 * Kinds of settings-related files: skybox, loading background, UI overlay, custom icon.
 */
namespace Eltador.EltadorSettings;

public enum SettingsFileType
{
    Skybox,
    LoadingScreenBackground,
    UiOverlay,
    CustomIcon
}
