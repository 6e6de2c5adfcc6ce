/*
 * Holds six IdManager instances, one each for models, materials, placeholders, lights, sounds and
 * rooms. Each is created with the holder and exposed read-only.
 */
namespace Eltador.ViewModels.Renderer;
using Eltador.Renderer;

public class EltadorViewIdManager {
    public IdManager ModelIds { get; } = new();
    public IdManager MaterialIds { get; } = new();
    public IdManager PlaceholderIds { get; } = new();

    public IdManager LightIds { get; } = new();
    public IdManager SoundIds { get; } = new();
    public IdManager RoomIds { get; } = new();
}
