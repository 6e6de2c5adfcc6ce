/*
 * Records an executable standalone export for click tracking, together with the exported file's
 * size.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class ExeStandaloneExportUserAction(long fileSize) : ExportUserAction
{
    public override UserExportTypes ExportType => UserExportTypes.ExeStandalone;

    [DataMember]
    public long FileSize { get; private set; } = fileSize;
}
