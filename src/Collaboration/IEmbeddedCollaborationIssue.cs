/*
 * An issue that is also a viewport; the new Id resolves the clash between both inherited Id
 * members.
 */
using System.Xml.Serialization;

namespace Eltador.ViewModels.Collaboration;

public interface IEmbeddedCollaborationIssue : ICollaborationIssue, IViewport
{
    new int Id { get; }
}
