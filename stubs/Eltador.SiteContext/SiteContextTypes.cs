// Replacement for the maker's site-context library (Eltador.SiteContext): enums, visibility and the import request of a site context.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.Geocoding;
using GlmSharp;

namespace Eltador.SiteContext;

public enum LandmarkType
{
    Statue,
    Fountain,
    Monument,
    Memorial,
    ArchaeologicalSite,
    Ruin,
}

[Flags]
public enum GeometrySelections
{
    None = 0,
    Buildings = 1,
    BuildingOutlines = 2,
    Streets = 4,
    Topography = 8,
}

public enum SiteContextInteractionTool
{
    None,
    Transformation,
    Rotation,
    Translate = Transformation,
}

/// <summary>Which site-context elements are hidden. Two visibilities are equal when they hide the same things.</summary>
public sealed record SiteContextVisibility
{
    public static SiteContextVisibility Empty { get; } = new();

    public bool IsEverythingHidden { get; init; }
    public bool AreBuildingsHidden { get; init; }
    public bool AreUnknownBuildingsHidden { get; init; }
    public bool AreStreetsHidden { get; init; }
    public bool AreLandmarksHidden { get; init; }
    public bool IsNativeSiteHidden { get; init; }
    public IEnumerable<string> HiddenBuildingGroups { get; init; } = [];
    public IEnumerable<SiteContextMetaDataKey> HiddenElements { get; init; } = [];

    public bool Equals(SiteContextVisibility? other) =>
        other is not null &&
        IsEverythingHidden == other.IsEverythingHidden &&
        AreBuildingsHidden == other.AreBuildingsHidden &&
        AreUnknownBuildingsHidden == other.AreUnknownBuildingsHidden &&
        AreStreetsHidden == other.AreStreetsHidden &&
        AreLandmarksHidden == other.AreLandmarksHidden &&
        IsNativeSiteHidden == other.IsNativeSiteHidden &&
        HiddenBuildingGroups.ToHashSet().SetEquals(other.HiddenBuildingGroups) &&
        HiddenElements.ToHashSet().SetEquals(other.HiddenElements);

    public override int GetHashCode() =>
        HashCode.Combine(IsEverythingHidden, AreBuildingsHidden, AreUnknownBuildingsHidden, AreStreetsHidden, AreLandmarksHidden, IsNativeSiteHidden,
            HiddenBuildingGroups.Distinct().Count(), HiddenElements.Distinct().Count());
}

/// <summary>A rectangular geographic area: its centre, its size in metres (x east, y north) and its rotation in degrees.</summary>
public sealed record BoundingBox(GeocodingPoint Center, dvec2 Size, double Rotation)
{
    /// <summary>Whether a point given in metres relative to <see cref="Center"/> lies inside the area.</summary>
    public bool Contains(dvec2 relativePoint)
    {
        double angle = -Rotation * Math.PI / 180;
        var local = new dvec2(
            relativePoint.x * Math.Cos(angle) - relativePoint.y * Math.Sin(angle),
            relativePoint.x * Math.Sin(angle) + relativePoint.y * Math.Cos(angle));
        return Math.Abs(local.x) <= Size.x / 2 && Math.Abs(local.y) <= Size.y / 2;
    }
}

public sealed record MapImportConfiguration
{
    public required BoundingBox BoundingBox { get; init; }
    public GeometrySelections GeometrySelection { get; init; }
    public GeocodingPoint Location { get; init; }
}

/// <summary>The application's site-context state that the panel and the controller share.</summary>
public sealed class SiteContextState : INotifyPropertyChanged
{
    private bool _isImporting;
    private bool _isEditModeEnabled;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsImporting
    {
        get => _isImporting;
        set => Set(ref _isImporting, value);
    }

    public bool IsEditModeEnabled
    {
        get => _isEditModeEnabled;
        set => Set(ref _isEditModeEnabled, value);
    }

    private void Set(ref bool field, bool value, [CallerMemberName] string name = "")
    {
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>Whether the renderer shows the site-context mode.</summary>
public sealed class SiteContextModeState
{
    public bool IsEnabled { get; set; }
}

public sealed class GeoLocationAddress
{
    public GeocodingPoint GeoLocation { get; init; }
    public GeocodingAddress? Address { get; init; }
}

public sealed class ModelLocationData
{
    public GeoLocationAddress GeoLocationAddress { get; init; } = new();
    /// <summary>Elevation of the CAD model's origin above sea level, in metres.</summary>
    public double Elevation { get; init; }
    /// <summary>Angle of north against the model's y axis, in radians.</summary>
    public double NorthAngle { get; init; }
}

/// <summary>The geographic location of the CAD model (the CAD system's project location).</summary>
public interface IModelLocationDataProvider
{
    Task<ModelLocationData> GetModelLocationDataAsync(bool refresh);
}

/// <summary>The map-data service: the buildings, streets and landmarks inside an area.</summary>
public interface ISiteContextProvider
{
    Task<List<SiteContextPseudo3dData>> GetSiteContextInstancesAsync(MapImportConfiguration configuration, CancellationToken cancellationToken);
}
