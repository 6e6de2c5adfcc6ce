/*
 * Event data naming one renderer instance. The protected constructor lets subclasses leave Entity
 * at its default value.
 */
using Eltador.Renderer;

namespace Eltador.ViewModels.Renderer;

public class EntityEventArgs : EventArgs {
    public RendererInstanceId Entity { get; }

    public EntityEventArgs(RendererInstanceId entity) {
        Entity = entity;
    }

    protected EntityEventArgs() {
    }
}
