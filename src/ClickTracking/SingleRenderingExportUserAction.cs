/*
 * Records the export of one rendered image, keeping its image details under the SingleRendering
 * export type.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class SingleRenderingExportUserAction(RenderingImageData data) : ExportUserAction
{
    public override UserExportTypes ExportType => UserExportTypes.SingleRendering;

    [DataMember]
    public RenderingImageData Data { get; private set; } = data;
}
