// Replacement for the maker's library Eltador.AssetDeployment (client of the asset deployment web service, not served): asset states.
namespace Eltador.AssetDeployment.Dtos.Assets;

public enum AssetState
{
    Draft,
    Active,
    Archived,
}
