/*
 * Records a web standalone export for click tracking, together with the exported file's size.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class WebStandaloneExportUserAction(long fileSize) : ExportUserAction
{
    public override UserExportTypes ExportType => UserExportTypes.WebStandalone;

    [DataMember]
    public long FileSize { get; private set; } = fileSize;
}
