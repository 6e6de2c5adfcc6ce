/*
 * Describes one rendered image for click tracking: the file format string, the file size, the
 * pixel resolution as a SkiaSharp integer size, the render quality and whether the image is
 * layered. It is used both for single exports and inside batch entries.
 */
using Eltador.BasicTypes;
using SkiaSharp;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public struct RenderingImageData(string fileFormat, long fileSize, SKSizeI resolution, RenderQuality quality, bool isLayered)
{
    [DataMember]
    public string FileFormat { get; private set; } = fileFormat;

    [DataMember]
    public long FileSize { get; private set; } = fileSize;

    [DataMember]
    public SKSizeI Resolution { get; private set; } = resolution;

    [DataMember]
    public RenderQuality Quality { get; private set; } = quality;

    [DataMember]
    public bool IsLayered { get; private set; } = isLayered;
}
