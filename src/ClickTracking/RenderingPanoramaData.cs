/*
 * Describes one panorama rendering by its stereo flag, panorama resolution and render quality; it
 * serves single panorama exports and the panorama list of batch exports.
 */
using Eltador.BasicTypes;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public struct RenderingPanoramaData(bool isStereo, PanoramaResolution resolution, RenderQuality quality)
{
    [DataMember]
    public bool IsStereo { get; private set; } = isStereo;

    [DataMember]
    public PanoramaResolution Resolution { get; private set; } = resolution;

    [DataMember]
    public RenderQuality Quality { get; private set; } = quality;
}
