/*
 * Pairs a CAD view with its target file and optional settings and light preset, and collects the
 * view's current camera and sun position into a ViewData for rendering.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Screenshot;

public class RenderView
{
    public RenderView(ICadView view, string targetFilePattern, SettingsData settings = null, Guid? lightPreset = null)
    {
        View = view;
        // Computed once at construction from the pattern's view marker, so a file created later
        // under this name is not detected here.
        TargetFilename = RenderImageFileHelper.GetFileName(view.Name, targetFilePattern);
        Settings = settings;
        LightPreset = lightPreset;
    }

    public ICadView View { get; }

    public string TargetFilename { get; set; }

    public SettingsData Settings { get; }

    public Guid? LightPreset { get; }

    public async Task<ViewData> ExtractViewDataAsync()
    {
        var cameraParams = await View.GetCameraAsync();
        var sunAndLocation = await View.GetSunPositionAsync();

        return new ViewData()
        {
            Settings = Settings,
            Camera = cameraParams,
            SunAndLocation = sunAndLocation,
        };
    }
}
