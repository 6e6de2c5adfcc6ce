/*
 * Creates the embedded views provider for a given CAD document.
 */
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.EltadorViews;

public interface IEmbeddedEltadorViewsProviderFactory
{
    IEmbeddedEltadorViewsProvider CreateForDocument(ICadDocument document);
}
