/*
 * Records a video export for click tracking: the file size, the frame resolution, the render
 * quality, the encoder bitrate mode (stored as CompressionQuality) and the frames per second as an
 * unsigned integer, all serialized under the Video export type.
 */
using Eltador.BasicTypes;
using SkiaSharp;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class VideoExportUserAction(long fileSize, SKSizeI resolution, RenderQuality quality, BitrateMode compressionQuality, uint fps) : ExportUserAction
{
    public override UserExportTypes ExportType => UserExportTypes.Video;

    [DataMember]
    public long FileSize { get; private set; } = fileSize;

    [DataMember]
    public SKSizeI Resolution { get; private set; } = resolution;

    [DataMember]
    public RenderQuality Quality { get; private set; } = quality;

    [DataMember]
    public BitrateMode CompressionQuality { get; private set; } = compressionQuality;

    [DataMember]
    public uint Fps { get; private set; } = fps;
}
