// Stand-in for the renderer and devices: registers the in-memory renderer stand-in's services (renderer instance, its
// settings, material collection, active-document observer, mesh utilities, VR headset state).
using Autofac;
using Eltador.Hmd;
using Eltador.Renderer;
using Eltador.Renderer.RendererUtils;

namespace Eltador.RendererApi;

/// <summary>
/// Registers the renderer stand-in as singletons. The renderer instance does not run until Start() is called on it
/// (EltadorInstance.Start), as the host starts the renderer after the library is set up; StartRenderer = true starts it
/// when first resolved.
/// </summary>
public class RendererStandInModule : Module
{
    public bool StartRenderer { get; set; }

    protected override void Load(ContainerBuilder builder)
    {
        builder.Register(_ => new EltadorInstance()).As<IEltadorInstance>().AsSelf().SingleInstance()
            .OnActivated(e =>
            {
                if (StartRenderer)
                    e.Instance.Start();
            });
        builder.Register(c => c.Resolve<EltadorInstance>().State).AsSelf().ExternallyOwned();
        builder.RegisterType<RendererSettings>().As<IRendererSettings>().AsSelf().SingleInstance();
        builder.RegisterType<EltadorMaterialCollection>().As<IEltadorMaterialCollection>().AsSelf().SingleInstance();
        builder.RegisterType<RendererActiveDocumentObserver>().As<IRendererActiveDocumentObserver>().AsSelf()
            .UsingConstructor(typeof(Eltador.Cad.Documents.ICadDocuments)).SingleInstance();
        builder.RegisterType<SmoothedMeshGenerator>().AsSelf().SingleInstance();
        builder.RegisterType<HmdState>().As<IHmdState>().AsSelf().SingleInstance();
    }
}
