/*
 * Exposes an optional persistent id that is null when the item has none.
 */
namespace Eltador.ViewModels
{
    public interface ICadPersistentItem
    {
        CadPersistentId? PersistentId { get; }
    }
}
