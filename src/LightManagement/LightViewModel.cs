/*
 * Wraps one scene light for editing: values from the light's default CAD data are shown unless an
 * override value is set, and property edits are sent to the light management service as override
 * configs. The nullable backing fields hold the override values; null means the getter falls back
 * to the CAD value or a fixed default. UpdateFromCad rebuilds the light from a CAD item and may
 * apply a stored override, while preview copies, UpdateFromCad itself and batch scopes hold back
 * the per-property save so that BatchUpdateScope.Dispose can send one combined update.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using Eltador.SceneModel;
using GlmSharp;

namespace Eltador.ViewModels.LightManagement;

public sealed class LightViewModel : ObservableObject
{
    private readonly ILightManagement _lightManagement;
    private readonly bool _isPreview;

    /// <summary>
    /// Counters rather than flags, so overlapping scopes keep saving off until every one has ended;
    /// CanSaveChanges reads both.
    /// </summary>
    private int _updateFromCadLevel = 0;
    private int _batchUpdateLevel = 0;

    private Light _cadLight;
    private LightType _type;
    private LightShape _shape;
    private LightDistribution _distribution;
    private int _cadContentId;

    private string? _name;
    /// <summary>
    /// Null means no override; the getters then fall back to true or to the CAD value.
    /// </summary>
    private bool? _isVisible;
    private bool? _isVisibleInReflections;
    private vec4? _color;
    private float? _radius;
    private float? _intensity;
    private float? _width;
    private float? _length;
    private float? _angle;

    private const string UNIT_LUMEN = "lm";
    private const string UNIT_CANDELA = "cd";

    public CadPersistentId PersistentId { get; }
    public LightType Type { get => _type; private set => SetProperty(ref _type, value); }
    public LightShape Shape { get => _shape; private set => SetProperty(ref _shape, value); }
    public LightDistribution Distribution { get => _distribution; private set => SetProperty(ref _distribution, value); }
    public bool IsApproximationOfCadLight => _cadLight.IsApproximationOfCadLight;

    public string? Name
    {
        get => _name ?? GetCadName();
        set => SetProperty(ref _name, value);
    }

    public bool? IsVisible
    {
        get => _isVisible ?? true;
        set => SetProperty(ref _isVisible, value);
    }

    public bool? IsVisibleInReflections
    {
        get => _isVisibleInReflections ?? true;
        set => SetProperty(ref _isVisibleInReflections, value);
    }

    public vec4? Color
    {
        get => _color ?? GetCadColor();
        set => SetProperty(ref _color, value);
    }

    public float? Intensity
    {
        get => _intensity ?? GetCadIntensity();
        set => SetProperty(ref _intensity, value);
    }

    /// <summary>
    /// Reads through GetRadius, so it is null for light types without a radius even when _radius
    /// holds a value.
    /// </summary>
    public float? Radius
    {
        get => GetRadius();
        set => SetProperty(ref _radius, value);
    }

    public float? Width
    {
        get => GetWidth();
        set => SetProperty(ref _width, value);
    }

    public float? Length
    {
        get => GetLength();
        set => SetProperty(ref _length, value);
    }

    public float? Angle
    {
        get => GetAngle();
        set => SetProperty(ref _angle, value);
    }

    /// <summary>
    /// These flags match the type and shape cases of GetRadius, GetWidth and GetLength, which
    /// return null outside those cases.
    /// </summary>
    public bool HasRadius => Type switch
    {
        LightType.Point or LightType.Disk => true,
        LightType.Complex when Shape is LightShape.Circle => true,

        _ => false
    };

    public bool HasWidth => Type switch
    {
        LightType.Rectangular => true,
        LightType.Complex when Shape is LightShape.Rect => true,

        _ => false
    };

    public bool HasLength => Type switch
    {
        LightType.Linear or LightType.IES => true,
        LightType.Complex when Shape is LightShape.Rect or LightShape.Line => true,

        _ => false
    };

    public bool HasAngle => Type switch
    {
        LightType.Spot => true,
        LightType.Complex when Distribution is LightDistribution.Spot => true,

        _ => false
    };

    /// <summary>
    /// Saving is held back for preview copies, while UpdateFromCad runs and while any
    /// BatchUpdateScope holds this light.
    /// </summary>
    private bool CanSaveChanges => !_isPreview && _updateFromCadLevel == 0 && _batchUpdateLevel == 0;

    public LightViewModel(CadLightItem lightItem, ILightManagement lightManagement)
    {
        _lightManagement = lightManagement;

        PersistentId = lightItem.PersistentId;
        UpdateFromCad(lightItem, useOverride: false);
    }

    /// <summary>
    /// _isPreview is set before anything else, so ApplyConfig here and later edits to the copy
    /// never reach the light management service.
    /// </summary>
    private LightViewModel(LightViewModel other)
    {
        _isPreview = true;
        _lightManagement = other._lightManagement;

        PersistentId = other.PersistentId;
        _cadLight = other._cadLight;
        _cadContentId = other._cadContentId;
        Type = other.Type;
        Shape = other.Shape;
        Distribution = other.Distribution;

        ApplyConfig(other.GetConfig());
    }

    public LightViewModel CreatePreviewInstance() => new(this);

    [MemberNotNull(nameof(_cadLight))]
    public bool UpdateFromCad(CadLightItem lightItem, bool useOverride)
    {
        // Incremented before Clear and the assignments so none of them saves; the disposable
        // decrements again on every exit, including the early return and the
        // NotSupportedException.
        Interlocked.Increment(ref _updateFromCadLevel);
        using var _ = Disposable.Create(() => Interlocked.Decrement(ref _updateFromCadLevel));

        // Dropping all overrides keeps values from earlier light data from hiding the new CAD
        // values.
        Clear();

        _cadContentId = lightItem.ContentId;
        _cadLight = lightItem.GenerateDefaultLight(lightItem.LightsKey);
        Type = _cadLight switch
        {
            Light.Point => LightType.Point,
            Light.Spot => LightType.Spot,
            Light.IES => LightType.IES,
            Light.Linear => LightType.Linear,
            Light.Rectangular => LightType.Rectangular,
            Light.Disc => LightType.Disk,
            Light.Complex => LightType.Complex,
            _ => throw new NotSupportedException()
        };
        Shape = (LightShape)_cadLight.Shape;
        Distribution = (LightDistribution)_cadLight.Distribution;

        // A complex light with a non-blank profile file path is shown with a photometric web
        // distribution, whatever its CAD distribution value.
        if (Type == LightType.Complex && _cadLight is Light.Complex { ProfileFilePath: { } profileFilePath } && !string.IsNullOrWhiteSpace(profileFilePath))
        {
            Distribution = LightDistribution.PhotometricWeb;
        }

        if (useOverride)
        {
            // With no stored override, the config built from the just-cleared state (CAD values,
            // no name) is applied as explicit values, and true reports that no override was found.
            if (!_lightManagement.TryGetOverride(PersistentId, out var config))
            {
                config = GetConfig();
                ApplyConfig(config);
                return true;
            }

            ApplyConfig(config);
        }

        return false;
    }

    public LightConfig GetConfig()
    {
        // Blank names become null so GetCadName keeps supplying the label; other names are
        // trimmed.
        var name = string.IsNullOrWhiteSpace(_name) ? null : _name.Trim();
        // IsVisible falls back to true, so hide is false unless visibility was set to false.
        var hide = IsVisible is null ? default(bool?) : !IsVisible.Value;

        return new(name, new(
            IsHidden: hide ?? false,
            IsVisibleInReflections,
            Color,
            Radius,
            Intensity,
            Width,
            Length,
            Angle));
    }

    public static BatchUpdateScope GetBatchUpdateScope(params IEnumerable<LightViewModel> lights) => new(lights);

    public (float Min, float Max) GetIntensityLimits()
    {
        // Lumen-rated lights allow 1 to 300,000, candela-rated lights 1 to 1,000,000.
        var (min, max) = GetIntensityUnit() is UNIT_LUMEN
            ? (1, 300_000)
            : (1, 1_000_000);

        return (min, max);
    }

    public (float Min, float Max) GetAngleLimits()
    {
        // 18/180·π is about 0.314 rad (18 degrees); the maximum π/2 is about 1.571 rad.
        const float Min = 18.0f / 180.0f * float.Pi;
        const float Max = float.Pi / 2.0f;            // Up to a hemisphere

        return (Min, Max);
    }

    public (float Min, float Max) GetWidthLimits() => (0.01f, 3.0f);
    public (float Min, float Max) GetLengthLimits() => (0.01f, 3.0f);

    /// <summary>
    /// Lights with an area (rectangular, disk, or complex with a non-point shape) use lumens; all
    /// others, including unknown types, use candela.
    /// </summary>
    public string GetIntensityUnit() => Type switch
    {
        LightType.Rectangular or LightType.Disk => UNIT_LUMEN,
        LightType.Complex when Shape is not LightShape.Point => UNIT_LUMEN,

        LightType.Point or LightType.Spot or LightType.IES or LightType.Linear => UNIT_CANDELA,
        _ => UNIT_CANDELA
    };

    /// <summary>
    /// A complex light with Shape Rect, Distribution Spot and content id 7 is named "Rect + Spot
    /// 7"; other types use the type name, as in "Point 7".
    /// </summary>
    internal string GetCadName() => Type is LightType.Complex
        ? $"{Shape} + {Distribution} {_cadContentId}"
        : $"{Type} {_cadContentId}";

    internal vec4 GetCadColor() => _cadLight.Color;
    internal float GetCadIntensity() => _cadLight.Intensity;

    /// <summary>
    /// Other types fall through to the complex-light helper, which returns null unless the light is
    /// complex and circular.
    /// </summary>
    internal float? GetCadRadius() => _cadLight switch
    {
        Light.Disc disc => disc.Radius,
        Light.Point point => point.Radius,
        _ => GetComplexLightCadRadius(),
    };

    /// <summary>
    /// For a rectangular light the width is Size.y and the length Size.x.
    /// </summary>
    internal float? GetCadWidth() => _cadLight switch
    {
        Light.Rectangular rect => rect.Size.y,
        _ => GetComplexLightCadWidth(),
    };

    internal float? GetCadLength() => _cadLight switch
    {
        Light.Linear linear => linear.Length,
        Light.Rectangular rect => rect.Size.x,
        _ => GetComplexLightCadLength(),
    };

    internal float? GetCadAngle() => (_cadLight as Light.IBeamLight)?.BeamAngle;

    /// <summary>
    /// For a circle the complex size holds a diameter: a Size.x of 0.5 gives a radius of 0.25.
    /// </summary>
    private float? GetComplexLightCadRadius() => _cadLight is Light.Complex complex && Shape is LightShape.Circle
        ? complex.Size.x / 2.0f
        : null;

    /// <summary>
    /// For a complex rectangle Size.x is the width and Size.y the length, the reverse of the
    /// rectangular light's axes.
    /// </summary>
    private float? GetComplexLightCadWidth() => _cadLight is Light.Complex complex && Shape is LightShape.Rect
        ? complex.Size.x
        : null;

    private float? GetComplexLightCadLength() => _cadLight is Light.Complex complex
        ? Shape switch
        {
            LightShape.Line => complex.Size.x,
            LightShape.Rect => complex.Size.y,
            _ => (float?)null
        }
        : null;

    /// <summary>
    /// Every property change, including those raised inside Clear and ApplyConfig, goes through
    /// SaveChanges, which CanSaveChanges gates.
    /// </summary>
    protected override void OnPropertyChanged(string? propertyName)
    {
        base.OnPropertyChanged(propertyName);

        SaveChanges();
    }

    private void SaveChanges()
    {
        // Sends the whole current config, not only the property that changed.
        if (CanSaveChanges)
            _lightManagement.TrySetOverrideAsync((PersistentId, GetConfig()));
    }

    /// <summary>
    /// Null backing fields restore the fallbacks; IsVisible and IsVisibleInReflections then read as
    /// true.
    /// </summary>
    private void Clear()
    {
        IsVisible = default;
        IsVisibleInReflections = default;

        Name = default;
        Color = default;
        Radius = default;
        Intensity = default;
        Width = default;
        Length = default;
        Angle = default;
    }

    /// <summary>
    /// Config values become explicit overrides, so CAD values no longer show through until Clear
    /// runs.
    /// </summary>
    private void ApplyConfig(LightConfig config)
    {
        var props = config.Properties;

        Name = config.Name;
        IsVisible = !props.IsHidden;
        IsVisibleInReflections = props.IsVisibleInReflections;

        Color = props.Color;
        Intensity = props.Intensity;

        Radius = props.Radius;
        Width = props.Width;
        Length = props.Length;
        Angle = props.Angle;
    }

    /// <summary>
    /// An override is used only for types that have a radius; otherwise null is returned even when
    /// _radius is set.
    /// </summary>
    private float? GetRadius() => Type switch
    {
        LightType.Point or LightType.Disk => _radius ?? GetCadRadius(),

        LightType.Complex when Shape == LightShape.Circle => _radius ?? GetCadRadius(),

        _ => null
    };

    private float? GetWidth() => Type switch
    {
        LightType.Rectangular => _width ?? GetCadWidth(),
        LightType.Complex when Shape == LightShape.Rect => _width ?? GetCadWidth(),

        _ => null
    };

    private float? GetLength() => Type switch
    {
        LightType.Linear or LightType.IES => _length ?? GetCadLength(),

        LightType.Complex when Shape is LightShape.Rect or LightShape.Line
            => _length ?? GetCadLength(),

        _ => null
    };

    /// <summary>
    /// Complex lights report an angle for any distribution, falling back to the beam angle when the
    /// CAD light provides one.
    /// </summary>
    private float? GetAngle() => Type switch
    {
        LightType.Spot => _angle ?? GetCadAngle(),
        LightType.Complex => _angle ?? GetCadAngle(),

        _ => null
    };

    /// <summary>
    /// Holds saving off for a set of lights and, on dispose, sends all their configs in a single
    /// TrySetOverrideAsync call.
    /// </summary>
    public sealed class BatchUpdateScope : IDisposable
    {
        private readonly List<LightViewModel> _lights = [];
        private ILightManagement? _lightManagement;

        public BatchUpdateScope(params IEnumerable<LightViewModel> lights)
        {
            lights.ForEach(Add);
        }

        public void Add(LightViewModel light)
        {
            // The service comes from the first light added; an empty scope has none and sends
            // nothing on dispose.
            _lightManagement ??= light._lightManagement;

            // Adding a light twice increments its counter twice and lists it twice; Dispose
            // decrements once per entry, so counts balance but the light appears twice in the
            // update.
            _lights.Add(light);
            Interlocked.Increment(ref light._batchUpdateLevel);
        }

        public void Remove(LightViewModel light)
        {
            // Only a light still listed is decremented, so removing an unknown light changes no
            // counter.
            if (_lights.Remove(light))
                Interlocked.Decrement(ref light._batchUpdateLevel);
        }

        public void Dispose()
        {
            // Configs are read from GetConfig at dispose time, after the counters drop, so they
            // reflect every edit made inside the scope.
            _lights.ForEach(l => Interlocked.Decrement(ref l._batchUpdateLevel));
            _lightManagement?.TrySetOverrideAsync(_lights.Select(l => (l.PersistentId, l.GetConfig())));
        }
    }
}
