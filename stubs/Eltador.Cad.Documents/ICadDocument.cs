// Stand-in for the CAD host program: one open design document.
using Eltador.Cad.Views;

namespace Eltador.Cad.Documents;

public interface ICadDocument
{
    /// <summary>Display name (the file name without folder).</summary>
    string Name { get; }
    /// <summary>Full path of the document's file; unique among the open documents.</summary>
    string Filepath { get; }
    bool IsClosed { get; }
    /// <summary>False while the host cannot read the document (e.g. it is being loaded or locked).</summary>
    bool IsAccessible { get; }
    /// <summary>Whether data can be stored inside the document (embedded data).</summary>
    bool SupportsEmbeddedData { get; }
    Task<ICadView[]> GetViewsAsync();
}

public static class CadDocumentExtensions
{
    /// <summary>Open and readable.</summary>
    public static bool IsValid(this ICadDocument? document) =>
        document is { IsClosed: false, IsAccessible: true };

    public static bool IsValidAndSupportsEmbeddedData(this ICadDocument? document) =>
        document.IsValid() && document!.SupportsEmbeddedData;
}
