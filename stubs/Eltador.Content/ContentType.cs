// Replacement for the maker's library Eltador.Content: the kinds of library content whose "new" state is tracked.
namespace Eltador.Content;

/// <summary>Kind of library content. The asset spellings (Asset, Assets, Model) are aliases of <see cref="Mesh"/>: one asset-variant index.</summary>
public enum ContentType
{
    Mesh = 0,
    Asset = Mesh,
    Assets = Mesh,
    Model = Mesh,
    Material = 1,
}
