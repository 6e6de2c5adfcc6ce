using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Screenshot;

/// <summary>
/// Model containing all required data to generate a screenshot.
/// </summary>
public class ViewData
{
    public Camera Camera { get; set; }

    public ViewSectionPlanes ViewSectionPlanes { get; set; }

    public SettingsData Settings { get; set; }

    public SunPosition SunAndLocation { get; set; }

    public EltadorAPI.TimeData? SunOverride { get; set; }
}
