// Stand-in for the renderer's API (Eltador.RendererApi): sun and location settings of a view and their conversion into the
// renderer's time data.
using Eltador.SceneModel;

namespace Eltador.RendererApi;

/// <summary>A sun given by direction (radians, as the CAD view holds it).</summary>
public sealed record ExplicitSunPosition
{
    public double Altitude { get; init; }
    public double Azimuth { get; init; }
}

/// <summary>
/// The sun of a view: an explicit direction, or a date and time at a location; FullTimeData, when set, is used as it is.
/// </summary>
public sealed record SunAndLocationSettings
{
    public static SunAndLocationSettings Default { get; } = new()
    {
        DateTime = new DateTime(DateTime.Today.Year, 6, 21, 12, 0, 0),
        Location = new ProjectLocation(),
    };

    public ExplicitSunPosition? ExplicitSun { get; init; }
    public DateTime DateTime { get; init; } = new(DateTime.Today.Year, 6, 21, 12, 0, 0);
    public ProjectLocation Location { get; init; } = new();
    public EltadorAPI.TimeData? FullTimeData { get; set; }

    public EltadorAPI.TimeData ToTimeData()
    {
        if (FullTimeData is { } full)
            return full;

        if (ExplicitSun is { } sun)
        {
            // Y up, -Z north: the direction the library reads back (north angle 0, as it always sends).
            var direction = Cad.Views.SunPositionExtensions.ToSunVector(new Cad.Views.ExplicitSunPosition { Altitude = sun.Altitude, Azimuth = sun.Azimuth }, 0);
            return new EltadorAPI.TimeData
            {
                sunMode = EltadorAPI.SunMode.SUN_MODE_DIRECTION,
                sunX = (float)direction.x,
                sunY = (float)direction.y,
                sunZ = (float)direction.z,
                latitude = (float)Location.Latitude,
                longitude = (float)Location.Longitude,
            };
        }

        return new EltadorAPI.TimeData
        {
            sunMode = EltadorAPI.SunMode.SUN_MODE_DATE,
            year = DateTime.Year,
            month = DateTime.Month,
            day = DateTime.Day,
            hour = (float)DateTime.TimeOfDay.TotalHours,
            diffHoursToGMT = (float)Location.TimeZone,
            latitude = (float)Location.Latitude,
            longitude = (float)Location.Longitude,
        };
    }

    public Scene.SceneTimeParams ToSceneTimeParams()
    {
        var timeData = ToTimeData();
        return new Scene.SceneTimeParams { SunMode = timeData.sunMode, TimeData = timeData };
    }
}

/// <summary>The renderer-settings stand-in: keeps every value set per instance and pushes it to a running renderer.</summary>
public class RendererSettings : IRendererSettings
{
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<IEltadorInstance, Dictionary<string, object>> _values = new();

    public void Set(IEltadorInstance instance, string rendererSetting, object value)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentException.ThrowIfNullOrWhiteSpace(rendererSetting);
        var values = _values.GetOrCreateValue(instance);
        lock (values) values[rendererSetting] = value;

        using var scope = instance.BeginApiScope();
        if (scope.TryGetSettingsApi(out var settingsApi))
            settingsApi.SetSettingsValue(rendererSetting, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
    }

    public bool TryGet(IEltadorInstance instance, string rendererSetting, out object? value)
    {
        value = null;
        if (!_values.TryGetValue(instance, out var values)) return false;
        lock (values) return values.TryGetValue(rendererSetting, out value);
    }
}
