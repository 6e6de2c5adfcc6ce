/*
 * Holds the site context configuration and data, each as singleton data embedded in the CAD
 * document.
 */
using Eltador.SiteContext;

namespace Eltador.ViewModels.SiteContext;

public interface ISiteContextStorage
{
    SingletonCadEmbeddedData<SiteContextConfiguration> SiteContextConfiguration { get; }
    SingletonCadEmbeddedData<SiteContextData> SiteContextData { get; }
}
