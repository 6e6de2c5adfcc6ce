/*
 * A favorite flag for a view, tagged for versioned deserialization.
 */
namespace Eltador.ViewModels.EltadorViews;

public class FavoriteState : IVersionableData
{
    public bool IsFavorite { get; set; }
    public string TypeName { get; } = "FavoriteState";
    public int Version { get; } = 1;
}
