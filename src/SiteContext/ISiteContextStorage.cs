using Autofac;
using Eltador.Cad.Abstractions;
using Eltador.Cad.Abstractions.Documents;
using Eltador.Cad.Abstractions.Events;
using Eltador.Cad.Abstractions.Structure;
using Eltador.Cad.Abstractions.Validation;
using Eltador.Collections;
using Eltador.Document;
using Eltador.DocumentGeometry;
using Eltador.RendererApi;
using Eltador.RenderingAssets.Terrain;
using Eltador.Settings;
using Eltador.SiteContext;
using Eltador.SiteContext.Materials;
using Eltador.SiteContext.Metadata;
using Eltador.SiteContext.GeometryUpdate;
using Eltador.DocumentGeometry.Elements;
using Eltador.DataExchange;
using Eltador.DocumentGeometry.Index;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Gives access to site context configuration and data embedded in the CAD document.
/// </summary>
public interface ISiteContextStorage
{
    SingletonCadEmbeddedData<SiteContextConfiguration> SiteContextConfiguration { get; }
    SingletonCadEmbeddedData<SiteContextData> SiteContextData { get; }
}
