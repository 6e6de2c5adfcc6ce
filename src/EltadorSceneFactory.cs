using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.RendererApi;

namespace Eltador.ViewModels;

/// <summary>
///     A factory for creating scenes for dshe with a specified eltador instance
/// </summary>
public delegate EltadorScene EltadorSceneFactory(IEltadorInstance eltador, Task eltadorLoadTask, ICadDocument document);
