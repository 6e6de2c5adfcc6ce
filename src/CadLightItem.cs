/*
 * Wraps one light from an exported CAD world as a scene light item. It builds a CadLightKey from
 * three inputs: the exported light, the colour of the instance's front material, and any override
 * stored in the layer's light management. It turns that key into a renderer Light when asked. The
 * built light is cached until a material change or Invalidate produces a different key, which also
 * raises a LightsKey change and asks the scene to refresh this item's icon. Hover, selection and
 * drag-select state drive the screen-space icon status.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.ExtensionMethods;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.LightManagement;
using GlmSharp;

namespace Eltador.ViewModels;

public class CadLightItem : SingleLightItem, ICadMaterialItem, ICadPersistentItem
{
    public override string Name { get; }
    private readonly CadWorldLayer _layer;
    private readonly FlatWorldContentInstance _instance;
    /// <summary>
    /// Colours for each icon state, shared by every CAD light because the field is static.
    /// </summary>
    private static readonly IconTheme IconEffects = new()
    {
        Selected = new() { Outline = new(0f, 0.62f, 0.87f) },
        Hovered = new() { Outline = new(0.35f, 0.77f, 0.96f), Fill = new(0.957f, 0.984f, 1f) },
        HoverSelected = new() { Outline = new(0.50f, 0.77f, 0.96f), Fill = new(0.957f, 0.984f, 1f) },
        Disabled = new() { Icon = new(0.671f, 0.671f, 0.671f) },
    };
    /// <summary>
    /// Result of GenerateLight for the current _lightKey; set to null whenever _lightKey is
    /// replaced so the next request rebuilds it.
    /// </summary>
    private Light? _cachedLight;
    /// <summary>
    /// Replaced through with-expressions rather than changed in place; as a record it compares by
    /// value, so LightsKey changes only when the exported light, material colour or override
    /// properties change.
    /// </summary>
    private CadLightKey _lightKey;
    public override object LightsKey => _lightKey;
    public override IconTheme ScreenspaceIconTheme => IconEffects;

    private bool _isHovered;
    private bool _isSelected;
    private bool _isInActiveDragSelect;

    /// <summary>
    /// Null hides the icon when the layer turns light icons off. Being inside an active drag select
    /// counts as selected: drag or hover together with selection gives SelectedHovered, drag alone
    /// gives Selected, hover alone gives Hovered, and nothing gives Default. Hidden is OR-ed on
    /// when the override hides the light, so hovered and hidden gives Hovered | Hidden.
    /// </summary>
    public override IconStatus? ScreenspaceIconStatus => !_layer.ShowLightIcons
        ? null
        : (_isInActiveDragSelect, _isHovered, _isSelected) switch
        {
            (_, true, true) or (true, _, true) => IconStatus.SelectedHovered,
            (false, true, false) => IconStatus.Hovered,
            (true, _, _) or (false, false, true) => IconStatus.Selected,
            _ => IconStatus.Default,
        } | (_lightKey.Properties.IsHidden ? IconStatus.Hidden : default);

    public CadPersistentId PersistentId { get; }
    CadPersistentId? ICadPersistentItem.PersistentId => PersistentId;

    internal int ContentId => _instance.Content.Value;

    public CadLightItem(CadWorldLayer layer, string name, FlatWorldContentInstance instance, ExportedLight light, System.Collections.Immutable.ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> materials)
        : base(layer.Scene)
    {
        // Fields are set before the key is built because GetMaterialColor reads _layer and
        // _instance, and GetOverrideProperties reads PersistentId.
        _layer = layer;
        Name = name;
        _instance = instance;
        PersistentId = new(instance.PersistentId);

        // The key is first built with default properties so GetOverrideProperties can compare a
        // stored override against the exported values. It is then rebuilt with whatever override
        // survives that comparison.
        CadLightKey key = new(light, GetMaterialColor(materials), default);
        _lightKey = key with { Properties = GetOverrideProperties(key) };

        LocalTransform = instance.Transformation.ToFloatMat4();
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning on an unchanged value keeps the layer and the icon from being notified for
            // a selection that did not change.
            if (_isSelected == value) { return; }
            _isSelected = value;
            _layer.NotifyLightSelectionChanged(this, _isSelected);
            OnIconStatusChanged();
        }
    }

    private vec4? GetMaterialColor(System.Collections.Immutable.ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> materials)
    {
        // Only the instance's front material is looked up, with PaperModel off.
        CadWorldLayer.MaterialKey materialKey = new()
        {
            Id = _instance.FrontMaterial,
            Materials = materials,
            PaperModel = false,
        };

        Material? material = _layer.GetMaterial(materialKey);

        // The diffuse RGB becomes the colour with alpha fixed at 1; when no material is found the
        // result is null, so GetFinalColor falls through to white.
        return material is null
            ? null
            : new vec4(material.MaterialData.diffuseColorR, material.MaterialData.diffuseColorG, material.MaterialData.diffuseColorB, 1f);
    }

    private Light GenerateLight(CadLightKey lightKey)
    {
        // Each non-null override property wins over the exported value; visibility in reflections
        // defaults to true.
        var (light, _, properties) = lightKey;
        var visibleInReflections = properties.IsVisibleInReflections ?? true;
        // A hidden light gets zero colour even when an override colour is set; otherwise the
        // override colour comes first, then GetFinalColor.
        var color = properties.IsHidden ? vec4.Zero : properties.Color ?? GetFinalColor(lightKey);
        var intensity = properties.Intensity ?? (float)light.Intensity;

        // Each exported light kind maps to the matching renderer light, with size-like values
        // taken from the override when present. An unrecognised subtype becomes a point light of
        // radius 0, and a key without a light throws.
        return light switch
        {
            ExportedPointLight point => new Light.Point
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                Radius = properties.Radius ?? (float)point.LightSourceRadius,
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
            ExportedSpotLight spot => new Light.Spot
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                BeamAngle = properties.Angle ?? (float)spot.BeamAngle,
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
            ExportedIesLight ies => new Light.IES
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                ProfileFilePath = _layer.EnsureIesProfileWritten(ies.IesFileContent, ies.IesFile),
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
            ExportedLinearLight linear => new Light.Linear
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                Length = properties.Length ?? (float)linear.Length,
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
            ExportedRectangularLight rectangular => new Light.Rectangular
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                Size = new vec2(properties.Length ?? (float)rectangular.Length, properties.Width ?? (float)rectangular.Width),
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
            ExportedDiskLight disk => new Light.Disc
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                Radius = properties.Radius ?? (float)disk.LightSourceRadius,
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
            ExportedComplexLight complex => new Light.Complex(complex.LightShape, complex.LightDistribution)
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                ProfileFilePath = complex.IesFileContent is { } bytes
                    ? _layer.EnsureIesProfileWritten(bytes, complex.IesFile)
                    : null,
                BeamAngle = properties.Angle ?? complex.BeamAngle,
                Size = new vec2(properties.Length ?? complex.ShapeParam1, properties.Width ?? complex.ShapeParam2),
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
            null => throw new ArgumentException("The light key holds no light.", nameof(lightKey)),
            _ => new Light.Point
            {
                IsVisibleInReflections = visibleInReflections,
                Color = color,
                Intensity = intensity,
                Radius = 0f,
                IsApproximationOfCadLight = light.IsApproximationOfCadLight,
            },
        };
    }

    /// <summary>
    /// Returns synchronously and ignores the cancellation token; after the first call the cached
    /// light is returned until OnMaterialsChanged or Invalidate clears it.
    /// </summary>
    protected override Task<Light?> GenerateLightAsync(object lightsKey, CancellationToken cancellationToken)
        => Task.FromResult(_cachedLight ??= GenerateLight((CadLightKey)lightsKey));

    /// <summary>
    /// Builds the light from the exported values and material colour alone, with every override
    /// dropped.
    /// </summary>
    internal Light GenerateDefaultLight(object lightsKey)
        => GenerateLight((CadLightKey)lightsKey with { Properties = default });

    /// <summary>
    /// A new LightsKey means the rendered light changed, so it invalidates the scene; other
    /// property names defer to the base class.
    /// </summary>
    protected override bool PropertyInvalidatesScene(string propertyName) => propertyName switch
    {
        nameof(LightsKey) => true,
        _ => base.PropertyInvalidatesScene(propertyName),
    };

    protected override void OnRendererMouseInteraction(
        EntityInteractionEventKind change,
        EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        // Enter and leave only toggle hover. A mouse down flips selection through IsSelected so
        // the layer is notified too. Other kinds are ignored.
        switch (change)
        {
            case EntityInteractionEventKind.MouseEnter:
                _isHovered = true;
                OnIconStatusChanged();
                break;
            case EntityInteractionEventKind.MouseLeave:
                _isHovered = false;
                OnIconStatusChanged();
                break;
            case EntityInteractionEventKind.MouseDown:
                IsSelected = !_isSelected;
                break;
        }
    }

    protected override void OnRendererDragBoundsUpdate(bool withinDragBounds)
    {
        // Notifying only on an actual change avoids an icon update for every drag bounds update.
        if (_isInActiveDragSelect != withinDragBounds)
        {
            _isInActiveDragSelect = withinDragBounds;
            OnIconStatusChanged();
        }
    }

    internal void PersistDragSelection(bool selected)
    {
        // The drag flag is cleared first so the icon status raised by the IsSelected setter
        // already reflects the final, non-drag state.
        _isInActiveDragSelect = false;
        IsSelected = selected;
    }

    internal void OnIconStatusChanged() => OnPropertyChanged(nameof(ScreenspaceIconStatus));

    void ICadMaterialItem.UpdateAlternativeMaterials(bool newValue) { }
    /// <summary>
    /// A new material table matters only if the front material's diffuse colour changes. In that
    /// case the key is replaced, the cached light dropped, LightsKey raised and the icon refreshed,
    /// in that order.
    /// </summary>
    void ICadMaterialItem.OnMaterialsChanged(System.Collections.Immutable.ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> newWorldGraphMaterials)
    {
        vec4? materialColor = GetMaterialColor(newWorldGraphMaterials);
        if (materialColor != _lightKey.MaterialColor)
        {
            _lightKey = _lightKey with { MaterialColor = materialColor };
            _cachedLight = null;
            OnPropertyChanged(nameof(LightsKey));
            _layer.Scene.InvalidateLightIcons([this]);
        }
    }

    /// <summary>
    /// Re-reads the override from light management and applies it the same way as a material
    /// change; an override now equal to the exported values yields default properties.
    /// </summary>
    internal void Invalidate()
    {
        var properties = GetOverrideProperties(_lightKey);
        if (properties != _lightKey.Properties)
        {
            _cachedLight = null;
            _lightKey = _lightKey with { Properties = properties };
            OnPropertyChanged(nameof(LightsKey));
            _layer.Scene.InvalidateLightIcons([this]);
        }
    }

    /// <summary>
    /// Colour order is the exported light colour with alpha 1, then the material colour, then
    /// white.
    /// </summary>
    private static vec4 GetFinalColor(CadLightKey lightKey)
    {
        if (lightKey is { Light.Color: { } lightColor })
        {
            return new vec4(lightColor, 1f);
        }
        else if (lightKey?.MaterialColor is { } materialColor)
        {
            return materialColor;
        }
        else
        {
            return vec4.Ones;
        }
    }

    private record CadLightKey(ExportedLight Light, vec4? MaterialColor, LightProperties Properties);

    /// <summary>
    /// An override is kept only if one exists for this PersistentId and differs from the exported
    /// light; a matching override collapses to default, as if none were stored.
    /// </summary>
    private LightProperties GetOverrideProperties(CadLightKey lightKey)
        => _layer.LightManagement.TryGetOverride(this.PersistentId, out var config) && !PropertiesEqualToKey(lightKey, config.Properties)
            ? config.Properties
            : default;

    private static bool PropertiesEqualToKey(CadLightKey lightKey, LightProperties props)
    {
        // A null property means not overridden and counts as equal. Otherwise values match within
        // 0.0001 after casting the exported double to float, so 100.00005 against 100 counts as
        // equal.
        bool AboutEqual(float? p, double o) => p == null || Math.Abs(p.Value - (float)o) < 0.0001f;
        // Hiding, or setting reflection visibility at all, makes the comparison fail, so such
        // overrides are always kept.
        if (props.IsHidden) { return false; }
        if (props.IsVisibleInReflections is not null) { return false; }
        if (props.Color is not null)
        {
            var color = GetFinalColor(lightKey);
            // Colours are compared exactly, with no tolerance.
            if (color != props.Color) { return false; }
        }
        if (!AboutEqual(props.Intensity, lightKey.Light.Intensity)) { return false; }

        // Each kind compares only the properties GenerateLight reads for it; IES and any other
        // kind never compare equal, so a stored override for them is always kept.
        return lightKey.Light switch
        {
            ExportedPointLight l => AboutEqual(props.Radius, l.LightSourceRadius),
            ExportedSpotLight l => AboutEqual(props.Angle, l.BeamAngle),
            ExportedLinearLight l => AboutEqual(props.Length, l.Length),
            ExportedRectangularLight l => AboutEqual(props.Width, l.Width) && AboutEqual(props.Length, l.Length),
            ExportedDiskLight l => AboutEqual(props.Radius, l.LightSourceRadius),
            ExportedComplexLight l => AboutEqual(props.Angle, l.BeamAngle) && AboutEqual(props.Length, l.ShapeParam1) && AboutEqual(props.Width, l.ShapeParam2),
            ExportedIesLight => false,
            ExportedLight => false,
        };
    }
}
