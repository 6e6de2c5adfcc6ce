namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Where the issues of a document come from. Issues stored in the document itself go by three
/// names (Local, Embedded, DocumentBased): they are one value.
/// </summary>
public enum CollaborationIssuesSource
{
    DocumentBased = 0,
    Embedded = DocumentBased,
    Local = DocumentBased,
    BimTrack = 1,
}
