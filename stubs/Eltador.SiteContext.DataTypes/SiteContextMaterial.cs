// Replacement for the maker's site-context library (Eltador.SiteContext.DataTypes): the kinds of surface a site-context mesh has.
using Newtonsoft.Json;

namespace Eltador.SiteContext.DataTypes;

[JsonConverter(typeof(KnownSubtypeJsonConverter))]
public abstract record SiteContextMaterial
{
    /// <summary>The name the renderer material gets.</summary>
    public string MaterialType => GetType().Name.Replace("SiteContext", string.Empty).Replace("Material", string.Empty);
}

public sealed record SiteContextWallMaterial : SiteContextMaterial;
public sealed record SiteContextRoofMaterial : SiteContextMaterial;
public sealed record SiteContextGroundMaterial : SiteContextMaterial;
public sealed record SiteContextHiddenGroundMaterial : SiteContextMaterial;
public sealed record SiteContextStreetMaterial : SiteContextMaterial;
public sealed record SiteContextLandmarkMaterial : SiteContextMaterial;
