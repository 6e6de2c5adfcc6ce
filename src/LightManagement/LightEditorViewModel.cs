/*
 * Edits one or more lights together through a fixed set of property wrappers. Each wrapper binds a
 * getter, a setter and a CAD-side value of LightViewModel. Change events from the wrappers drive a
 * live preview: each changed value is applied to preview copies of the lights, and those copies
 * are handed to the light management after a debounce. Save writes every property to the real
 * lights inside one batch scope and then clears the preview. Dispose only clears it.
 */
using Eltador.Localization;
using GlmSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// View model for editing one or more lights.
/// </summary>
public sealed class LightEditorViewModel : ObservableObject, IDisposable
{
    private const int PreviewDelayMilliseconds = 100; // 100ms delay before updating the preview

    private readonly ILightManagement _lightManagement;
    private readonly LightViewModel[] _lights;
    /// <summary>
    /// The same array drives HasChanges, Save, event subscription and previewing, so a new wrapper
    /// must be listed here to take part.
    /// </summary>
    private readonly ILightProperty[] _properties;

    private readonly Debouncer _previewDebouncer;
    /// <summary>
    /// Created lazily on the first previewable edit and reset to null on save or dispose, so the
    /// next edit starts from fresh copies of the current lights.
    /// </summary>
    private LightPreview? _preview;

    /// <summary>
    /// The type of the light(s) being edited.
    /// </summary>
    public LightType LightType { get; }

    public LightProperty<bool> IsVisible { get; }
    public LightProperty<bool> IsVisibleInReflections { get; }
    public LightProperty<vec4> Color { get; }
    public ScaledLightProperty Intensity { get; }
    public ScaledLightProperty Radius { get; }
    public ScaledLightProperty Width { get; }
    public ScaledLightProperty Length { get; }
    public ScaledLightProperty Angle { get; }
    public LightProperty<string?> Name { get; }

    /// <summary>
    /// The number of lights being edited.
    /// </summary>
    public int Count => _lights.Length;

    /// <summary>
    /// Whether any light property has pending changes.
    /// </summary>
    public bool HasChanges => _properties.Any(p => p.HasChanges);

    public LightEditorViewModel(ILightManagement lightManagement, params LightViewModel[] lights)
    {
        if (lights.Length < 1)
        {
            throw new ArgumentException("At least one light must be specified", nameof(lights));
        }

        _lightManagement = lightManagement;
        _lights = lights;
        // Lights that do not all share one type are shown as Ambient. For example, two lights of
        // different types give LightType.Ambient.
        LightType = lights.DistinctBy(l => l.Type).Count() == 1 ? lights.First().Type : LightType.Ambient;
        IsVisible = new(
            Eltador.Localization.LightManagement.LightProperty_Visibility_Editor,
            lights,
            l => l.IsVisible,
            (l, value) => l.IsVisible = value,
            _ => true);
        IsVisibleInReflections = new(
            Eltador.Localization.LightManagement.LightProperty_VisibleInReflections,
            lights,
            l => l.IsVisibleInReflections,
            (l, value) => l.IsVisibleInReflections = value,
            _ => true,
            _ => true);
        Intensity = new(
            Eltador.Localization.LightManagement.LightProperty_Intensity,
            lights,
            l => l.Intensity,
            (l, value) => l.Intensity = value,
            l => l.GetCadIntensity(),
            l => l.GetIntensityLimits(),
            l => l.GetIntensityUnit());
        // Unlike width, length and angle, the radius limits are fixed at 0 to 1.5 for every light
        // instead of being asked of each light. The last argument passes each light's HasRadius
        // flag.
        Radius = new(
            Eltador.Localization.LightManagement.LightProperty_LightSourceRadius,
            lights,
            l => l.Radius,
            (l, value) => l.Radius = value,
            l => l.GetCadRadius(),
            _ => (0f, 1.5f),
            _ => "m",
            l => l.HasRadius);
        Width = new(
            Eltador.Localization.LightManagement.LightProperty_Width,
            lights,
            l => l.Width,
            (l, value) => l.Width = value,
            l => l.GetCadWidth(),
            l => l.GetWidthLimits(),
            _ => "m",
            l => l.HasWidth);
        Length = new(
            Eltador.Localization.LightManagement.LightProperty_Length,
            lights,
            l => l.Length,
            (l, value) => l.Length = value,
            l => l.GetCadLength(),
            l => l.GetLengthLimits(),
            _ => "m",
            l => l.HasLength);
        Angle = new(
            Eltador.Localization.LightManagement.LightProperty_BeamAngle,
            lights,
            l => l.Angle,
            (l, value) => l.Angle = value,
            l => l.GetCadAngle(),
            l => l.GetAngleLimits(),
            _ => "° ",
            l => l.HasAngle);
        Color = new(
            Eltador.Localization.LightManagement.LightProperty_Color,
            lights,
            l => l.Color,
            (l, value) => l.Color = value,
            l => l.GetCadColor());
        // The setter stores null when the entered text is blank or, after trimming, equals the CAD
        // name. With a CAD name "Lamp", both "  Lamp " and "  " store null, while " Desk" stores
        // "Desk".
        Name = new(
            Eltador.Localization.LightManagement.LightProperty_Name,
            lights,
            l => l.Name,
            (l, value) => l.Name = string.IsNullOrWhiteSpace(value) || value.Trim() == l.GetCadName() ? null : value.Trim(),
            _ => null);
        _properties =
        [
            IsVisible,
            IsVisibleInReflections,
            Color,
            Intensity,
            Radius,
            Width,
            Length,
            Angle,
            Name,
        ];
        _properties.ForEach(p => PropertyChangedWeakEventManager.AddHandler(p, OnLightPropertyChanged, this));
        // The action reads _preview when it fires rather than when it is scheduled, so it sends
        // the latest preview object.
        _previewDebouncer = new Debouncer(() => _lightManagement.SetPreview(_preview), PreviewDelayMilliseconds);
    }

    public void Save()
    {
        // Every property is applied within a single batch scope over all the edited lights. Only
        // after that is the preview cleared.
        using (LightViewModel.GetBatchUpdateScope(_lights))
            _properties.ForEach(p => p.Apply());
        ShowPreview(false);
    }

    public void Dispose()
    {
        ShowPreview(false);
    }

    private void OnLightPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var lightProperty = (ILightProperty)sender!;
        switch (e.PropertyName)
        {
            // A multi-edit scaled property does not preview on ActiveValue. It previews on
            // ScalingStep instead, as the next case handles; every other property previews on
            // ActiveValue.
            case nameof(lightProperty.ActiveValue) when !(lightProperty.IsMultiEdit && lightProperty is ScaledLightProperty):
            case nameof(ScaledLightProperty.ScalingStep) when lightProperty.IsMultiEdit && lightProperty is ScaledLightProperty:
                // Only the property that changed is applied to the copies. Earlier edits remain on
                // the same copies until the preview is reset.
                _preview ??= new LightPreview(this);
                lightProperty.ApplyTo(_preview.LightPreviews);
                ShowPreview(true);
                break;
            // This forwards the change so that bindings re-read the aggregate HasChanges.
            case nameof(lightProperty.HasChanges):
                RaisePropertyChanged(nameof(HasChanges));
                break;
        }
    }

    private void ShowPreview(bool show)
    {
        if (show)
        {
            _previewDebouncer.Debounce();
        }
        else
        {
            // The pending debounce is stopped so that it cannot resend a preview. The light
            // management is then cleared at once, not after the delay.
            _preview = null;
            _previewDebouncer.Stop();
            _lightManagement.SetPreview(null);
        }
    }

    /// <summary>
    /// Serves preview copies of the parent's lights as overrides, keyed by persistent id.
    /// </summary>
    private sealed class LightPreview : ILightOverrideProvider
    {
        private readonly LightEditorViewModel _parent;
        private readonly Dictionary<CadPersistentId, LightViewModel> _lightPreviews;

        public LightPreview(LightEditorViewModel parent)
        {
            _parent = parent;
            // ToDictionary throws if two edited lights share a persistent id.
            _lightPreviews = _parent._lights.ToDictionary(l => l.PersistentId, l => l.CreatePreviewInstance());
        }

        public IEnumerable<CadPersistentId> LightIds => _lightPreviews.Keys;

        public IEnumerable<LightViewModel> LightPreviews => _lightPreviews.Values;

        public bool TryGetOverride(CadPersistentId lightId, out LightConfig config)
        {
            // An override is given only while the parent has changes. If the edits are reverted,
            // the lights render from their own configuration even though the preview object still
            // exists.
            if (_lightPreviews.TryGetValue(lightId, out var preview) && _parent.HasChanges)
            {
                config = preview.GetConfig();
                return true;
            }

            config = default;
            return false;
        }
    }
}
