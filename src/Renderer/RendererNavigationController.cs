/*
 * Turns renderer navigation methods on or off by writing a disable flag through the renderer
 * settings API.
 */
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

public static class RendererNavigationController
{
    public static void SetNavigationMethodAvailability(IEltadorApiScope apiScope, RendererNavigationMethod navigationMethod, bool available)
    {
        // The keys are disable flags, so available writes "0" and unavailable writes "1". Any
        // other method throws before the settings API is touched, and nothing is written when no
        // settings API is present.
        string key = navigationMethod switch
        {
            RendererNavigationMethod.Teleport => "sp_disableTeleport",
            RendererNavigationMethod.Lookaround => "sp_disableLookaround",
            _ => throw new System.NotSupportedException()
        };

        if (apiScope.TryGetSettingsApi(out var settingsApi))
        {
            settingsApi.SetSettingsValue(key, available ? "0" : "1");
        }
    }
}
