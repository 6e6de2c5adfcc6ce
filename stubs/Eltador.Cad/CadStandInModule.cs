// Stand-in for the CAD host program: registers the in-memory CAD stand-in's services.
using Autofac;
using Eltador.Cad.Assets;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Sounds;
using Eltador.Cad.Views;
using Eltador.Integration.Utils;

namespace Eltador.Cad;

/// <summary>
/// Registers the CAD stand-in (documents, views, embedded data, materials, custom objects, assets,
/// live rendering sync) as singletons. One empty document is open and active from the start;
/// content is added through the same services the library uses (or their public stand-in methods).
/// </summary>
public class CadStandInModule : Module
{
    /// <summary>The host the stand-in names itself as.</summary>
    public HostCad HostCad { get; set; } = HostCad.StandIn;

    /// <summary>File path of the document that is open at start; null opens none.</summary>
    public string? InitialDocumentPath { get; set; } = "Untitled.cad";

    /// <summary>Licence server settings (none by default; the licence server never answers in the stand-in).</summary>
    public CgAuthSettings? LicenseServerSettings { get; set; }

    protected override void Load(ContainerBuilder builder)
    {
        builder.Register(_ => new CadEnvironment(HostCad)).As<ICadEnvironment>().AsSelf().SingleInstance();
        builder.Register(_ => new CadConfiguration()).As<ICadConfiguration>().AsSelf().SingleInstance();

        builder.RegisterType<CadDocuments>().As<ICadDocuments>().AsSelf().SingleInstance()
            .OnActivated(e =>
            {
                if (InitialDocumentPath != null)
                    e.Instance.OpenAsync(InitialDocumentPath).GetAwaiter().GetResult();
            });
        builder.RegisterType<CadViews>().As<ICadViews>().AsSelf().SingleInstance();
        builder.RegisterType<CadEmbeddedData>().As<ICadEmbeddedData>().AsSelf().SingleInstance();
        builder.Register(_ => new InMemoryCadMaterials()).As<ICadMaterials>().AsSelf().SingleInstance();
        builder.RegisterType<CadCustomObjects>().As<ICadCustomObjects>().AsSelf().SingleInstance();
        builder.Register(_ => new CadSound()).As<ICadSound>().AsSelf().SingleInstance();
        builder.RegisterType<CadRenderingSync>().As<ICadRenderingSync>().AsSelf().SingleInstance();
        builder.RegisterType<CadAssets>().As<ICadAssets>().AsSelf().SingleInstance();
        builder.Register(_ => new CgAuthInfoProvider(LicenseServerSettings)).As<ICgAuthInfoProvider>().AsSelf().SingleInstance();

        // The running session, for consumers that take a Func<ICadRenderingSession>.
        builder.Register(c => c.Resolve<CadRenderingSync>().CurrentSession
                              ?? throw new InvalidOperationException("No rendering session is running."))
            .As<ICadRenderingSession>()
            .ExternallyOwned();
    }
}
