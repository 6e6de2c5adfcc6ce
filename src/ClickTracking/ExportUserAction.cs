/*
 * Base for export actions: each subclass names its export type, and the action type is Export.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public abstract class ExportUserAction : UserAction
{
    [JsonProperty]
    public abstract UserExportTypes ExportType { get; }

    public override UserActionType ActionType => UserActionType.Export;
}
