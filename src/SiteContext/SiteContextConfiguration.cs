using Eltador.SiteContext;
using GlmSharp;
using Newtonsoft.Json;
using System;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Data object containing an application's local configuration for a <see cref="SiteContext.SceneModel.SiteContextLayer"/>.
/// </summary>
[Serializable]
public record SiteContextConfiguration
{
    /// <summary>
    /// Import parameters used to load the site context.
    /// </summary>
    public required SiteContextImportParameters ImportParameters { get; init; }

    /// <summary>
    /// Local transformation matrix applied to the site context.
    /// </summary>
    [JsonConverter(typeof(Mat4Converter))]
    public mat4 Transformation { get; set; } = SiteContextLayer.SiteContextIdentityMatrix;

    /// <summary>
    /// Visibility state for the site context.
    /// </summary>
    public required SiteContextVisibility Visibility { get; init; }

    /// <summary>
    /// Toggles source terrain synchronisation for the site context.
    /// </summary>
    public bool TerrainSynchronised { get; init; } = false;
}
