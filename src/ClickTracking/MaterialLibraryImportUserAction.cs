/*
 * Records the import of a material from the material library, identified by the material's Guid.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class MaterialLibraryImportUserAction(Guid materialId) : UserAction
{
    public override UserActionType ActionType => UserActionType.MaterialLibraryImport;

    [DataMember]
    public Guid MaterialId { get; private set; } = materialId;
}
