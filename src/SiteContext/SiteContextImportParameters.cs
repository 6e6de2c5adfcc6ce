/*
 * Holds the import settings that the dialog edits and persists: the chosen location, the area's
 * center, size and rotation, a CAD model rotation and three import toggles. Every setter goes
 * through SetProperty, whose change notifications the dialog view model listens to in order to
 * recompute bounds, area status and whether import is allowed. The area center follows the current
 * location until it is set explicitly.
 */
using System;
using Eltador.SiteContext.Geocoding;
using GlmSharp;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.SiteContext;

[Serializable]
[DataContract]
public class SiteContextImportParameters : ObservableObject
{
    public static readonly dvec2 DefaultAreaSize = new dvec2(1000, 1000);

    private GeocodingPoint _currentGeoLocation;
    [DataMember]
    public GeocodingPoint CurrentGeoLocation
    {
        get => _currentGeoLocation;
        set => SetProperty(ref _currentGeoLocation, value);
    }

    /// <summary>
    /// The nullable field is serialized under the property's name, and a null center is not
    /// written. A center that was never set stays null after loading and keeps following
    /// CurrentGeoLocation.
    /// </summary>
    [DataMember(Name = nameof(AreaCenter), EmitDefaultValue = false)]
    private GeocodingPoint? _areaCenter;
    public GeocodingPoint AreaCenter
    {
        get => _areaCenter ?? _currentGeoLocation;
        set => SetProperty(ref _areaCenter, value);
    }

    private dvec2 _areaSize = DefaultAreaSize;
    [DataMember]
    [JsonConverter(typeof(JsonDvec2Converter))]
    public dvec2 AreaSize
    {
        get => _areaSize;
        set => SetProperty(ref _areaSize, value);
    }

    private double _areaRotation;
    [DataMember]
    public double AreaRotation
    {
        get => _areaRotation;
        set => SetProperty(ref _areaRotation, value);
    }
    
    private double _cadModelRotation;
    [DataMember]
    public double CadModelRotation
    {
        get => _cadModelRotation;
        set => SetProperty(ref _cadModelRotation, value);
    }

    private bool _importBuildings = true;
    [DataMember]
    public bool ImportBuildings
    {
        get => _importBuildings;
        set => SetProperty(ref _importBuildings, value);
    }
    private bool _importStreets = true;
    [DataMember]
    public bool ImportStreets
    {
        get => _importStreets;
        set => SetProperty(ref _importStreets, value);
    }
    private bool _importTopography = true;
    [DataMember]
    public bool ImportTopography
    {
        get => _importTopography;
        set => SetProperty(ref _importTopography, value);
    }

    /// <summary>
    /// False only when all three toggles are off; the dialog then blocks import with the no-data
    /// reason.
    /// </summary>
    public bool AnyImportOptionsEnabled()
    {
        return ImportBuildings || ImportStreets || ImportTopography;
    }
}
