/*
 * Holds one selectable render mode for the settings UI: the mode, its display label, an optional
 * feature flag, and an IsEnabled flag that starts true and updates through SetProperty.
 */
using Autofac;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.FeatureFlags;
using Newtonsoft.Json;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Settings.Visual;

public sealed class RenderModeViewModel : ObservableObject
{
    private bool _isEnabled;

    public RenderModeViewModel(RenderModes mode, string displayName, IFeature featureFlag = null)
    {
        Mode = mode;
        DisplayName = displayName;
        FeatureFlag = featureFlag;
        _isEnabled = true;
    }

    public RenderModes Mode { get; }
    public string DisplayName { get; }
    public IFeature? FeatureFlag { get; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }
}
