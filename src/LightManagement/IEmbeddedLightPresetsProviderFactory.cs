/*
 * Creates the embedded light presets provider for a given CAD document.
 */
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.LightManagement;

public interface IEmbeddedLightPresetsProviderFactory
{
    IEmbeddedLightPresetsProvider CreateForDocument(ICadDocument document);
}
