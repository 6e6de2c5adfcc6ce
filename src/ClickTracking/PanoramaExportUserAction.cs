/*
 * Records a single panorama export for click tracking, serializing its stereo flag, resolution and
 * quality.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class PanoramaExportUserAction(RenderingPanoramaData data) : ExportUserAction
{
    public override UserExportTypes ExportType => UserExportTypes.Panorama;

    [DataMember]
    public RenderingPanoramaData Data { get; private set; } = data;
}
