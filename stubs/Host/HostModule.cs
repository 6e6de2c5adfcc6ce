// Stand-in for the renderer's host program: its Autofac module, which registers the host's stand-ins and every stand-in and replacement of stubs/ (CAD, renderer, sign-in, licence, servers), with their folders under one root folder.
using Eltador.ViewModels.Collaboration;
using BimTrackReplacementServer = Eltador.BimTrackServer.BimTrackServer;
using System.Globalization;
using Autofac;
using Chaos.Cosmos.Client;
using Chaos.WebServices.Endpoints;
using Eltador.Accounts.Services;
using Eltador.AssetDeployment.Clients;
using Eltador.AssetEditing.AssetConversion;
using Eltador.BuildingPerformance;
using Eltador.Cad;
using Eltador.Cad.Assets;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Sounds;
using Eltador.Cad.Views;
using Eltador.Configuration;
using Eltador.EltadorSettings;
using Eltador.Execution;
using Eltador.FeatureFlags;
using Eltador.Feedback.Client;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.FileSystem;
using Eltador.Hmd;
using Eltador.Integration.Utils;
using Eltador.License;
using Eltador.License.Services;
using Eltador.MaterialDeployment.Adapter;
using Eltador.MaterialDeployment.Adapter.Clients;
using Eltador.Materials.Library;
using Eltador.Network;
using Eltador.Panorama.Adapter;
using Eltador.Progress;
using Eltador.PromoCodes;
using Eltador.Renderer;
using Eltador.Renderer.RendererUtils;
using Eltador.RendererApi;
using Eltador.SiteContext;
using Eltador.SiteContext.Elevation;
using Eltador.SiteContext.Geocoding;
using Eltador.SiteContext.OpenStreetMap;
using Eltador.Time;
using Eltador.UserAccounts;
using Eltador.ViewModels;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Endpoints;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.SiteContext;
using Eltador.ViewModels.WorldTransfer;
using Eltador.WebServices;
using Microsoft.Extensions.Logging;

namespace Eltador.Host;

/// <summary>
/// Registers what the renderer's host program hands to the library. Every folder a stand-in uses
/// lies under the root folder given here:
/// <list type="bullet">
/// <item><c>App/</c>: the application directories (<see cref="IApplicationDirectories"/>: user data, cache, temp, logs, renderer data)</item>
/// <item><c>Config/</c>: the project settings file, gpus.json, the renderer configuration file</item>
/// <item><c>Documents/</c>: where the example opens its CAD documents</item>
/// <item><c>Servers/</c>: the local replacements of the remote services (content, asset deployment, materials, feedback, uploads, update manifest, site data)</item>
/// </list>
/// Register it after <c>RegisterViewModelTypes()</c> and <c>ViewModelsModule</c>: the host's registrations are the last word.
/// </summary>
public sealed class HostModule : Autofac.Module
{
    public HostModule(string rootFolder)
    {
        if (string.IsNullOrWhiteSpace(rootFolder))
        {
            throw new ArgumentException("A root folder is required.", nameof(rootFolder));
        }

        RootFolder = Path.GetFullPath(rootFolder);
    }

    public string RootFolder { get; }

    public string ApplicationFolder => Path.Combine(RootFolder, "App");
    public string ConfigFolder => Path.Combine(RootFolder, "Config");
    public string DocumentsFolder => Path.Combine(RootFolder, "Documents");
    public string ServersFolder => Path.Combine(RootFolder, "Servers");

    private const string NewSceneKey = "new scene";

    /// <summary>The CAD program the stand-in names itself as (a real host, so host-specific jobs such as the first steps run).</summary>
    public HostCad CadHost { get; init; } = HostCad.Revit;

    /// <summary>The product name the host shows in its window caption.</summary>
    public string ProductName { get; init; } = "Eltador";

    /// <summary>How often the host reads the renderer's camera and date to report changes.</summary>
    public TimeSpan RendererPollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>The UI language the host runs in (default: the process's UI culture, English when that is the invariant culture).</summary>
    public CultureInfo? UiCulture { get; init; }

    protected override void Load(ContainerBuilder builder)
    {
        foreach (var folder in new[] { RootFolder, ApplicationFolder, ConfigFolder, DocumentsFolder, ServersFolder })
        {
            Directory.CreateDirectory(folder);
        }

        RegisterHostProgram(builder);
        RegisterRendererWindow(builder);
        RegisterBaseServices(builder);
        RegisterCad(builder);
        RegisterRenderer(builder);
        RegisterSignInAndLicence(builder);
        RegisterServers(builder);

        // The host starts the asset manager with the container: it is the only subscriber of the placement
        // controller's and the CAD's placement events, and nothing in the library resolves it.
        builder.RegisterBuildCallback(scope => scope.Resolve<EltadorAssetManager>());
    }

    /// <summary>The host program's own services (UI shell, dispatcher, logging, settings).</summary>
    private void RegisterHostProgram(ContainerBuilder builder)
    {
        builder.Register(_ => new HostLoggerFactory(Path.Combine(ApplicationFolder, "Logs")))
            .AsSelf().As<ILoggerFactory>().SingleInstance();
        builder.Register(c => c.Resolve<ILoggerFactory>().CreateLogger(ProductName))
            .As<ILogger>().SingleInstance();

        builder.Register(c =>
            {
                var logger = c.Resolve<ILogger>();
                var dispatcher = new HostDispatcher(ProductName + " UI thread");
                // Work posted to the UI thread that fails with no one waiting is logged, as the host's UI would report it.
                dispatcher.UnhandledException += (_, e) => logger.LogError(e, "Unhandled exception on the UI thread.");
                return dispatcher;
            })
            .AsSelf().As<IDispatcher>().SingleInstance();
        builder.Register(c => c.Resolve<HostDispatcher>().SynchronizationContext).As<SynchronizationContext>().SingleInstance();

        var culture = UiCulture ?? (Equals(CultureInfo.CurrentUICulture, CultureInfo.InvariantCulture)
            ? CultureInfo.GetCultureInfo("en-US")
            : CultureInfo.CurrentUICulture);
        builder.RegisterInstance(culture).As<CultureInfo>();

        builder.Register(_ => new HostApplicationState()).AsSelf().As<IApplicationState>().SingleInstance();
        builder.RegisterType<HostKeyboard>().AsSelf().As<IEltadorKeyboard>().SingleInstance();
        builder.RegisterType<HostDataValidator>().AsSelf().As<IDataValidator>().SingleInstance();
        builder.RegisterInstance(new HostThemeColors()).AsSelf();
        builder.RegisterType<HostAssetsTheme>().As<IAssetsTheme>().SingleInstance();
        builder.RegisterType<HostSiteContextTheme>().As<ISiteContextTheme>().SingleInstance();
        builder.RegisterType<HostCategoryIconResources>().AsSelf().As<ICategoryIconResources>().SingleInstance();

        builder.Register(c => new HostProjectSettings(ConfigFolder, c.Resolve<WebProxySettings>()))
            .AsSelf().As<IProjectSettings>().SingleInstance();
        builder.RegisterType<HostWarningsProvider>().As<IWarningsProvider>().SingleInstance();
        builder.Register(_ => new HostGpuProfileProvider(ConfigFolder)).As<IGpuProfileProvider>().SingleInstance();
        builder.Register(_ => new HostVersionReader()).As<IVersionReader>().SingleInstance();
        builder.RegisterType<HostShutdownManager>().AsSelf().As<IShutdownManager>().SingleInstance();
        builder.Register(c => new HostUpdateStatusProvider(Path.Combine(ServersFolder, "Updates"), c.Resolve<IVersionReader>(),
                c.Resolve<IProjectSettings>(), c.Resolve<ILogger>()))
            .As<IUpdateStatusProvider>().SingleInstance();
        builder.Register(c => new HostFeedbackDataProvider(c.Resolve<IProjectSettings>(), c.Resolve<Lazy<ISettingsDataProvider>>(),
                c.Resolve<SettingsSerializer>(), Path.Combine(ApplicationFolder, "Logs")))
            .As<IFeedbackDataProvider>().SingleInstance();
        builder.Register(c => new HostWebServiceEndpoints(HostEndpointAddresses.FromEnvironment(), c.Resolve<IProjectSettings>().WebservicesEndpoint))
            .AsSelf().As<IWebServiceEndpoints>().SingleInstance();
        builder.Register(c => new HostWindowCaptionManager(ProductName, c.Resolve<IVersionReader>(), c.Resolve<ICadEnvironment>(),
                c.Resolve<IRendererActiveDocumentObserver>(), c.Resolve<Lazy<ISettingsDataProvider>>()))
            .As<IEltadorWindowCaptionManager>().SingleInstance();
    }

    /// <summary>The renderer window's states and its camera/sun link, which the host keeps.</summary>
    private void RegisterRendererWindow(ContainerBuilder builder)
    {
        builder.RegisterType<HostApiCaptureState>().As<IApiCaptureState>().SingleInstance();
        builder.RegisterType<HostLiveUpdatesState>().As<ILiveUpdatesState>().SingleInstance();
        builder.RegisterType<HostRayTracedArtificialLightsState>().As<IRendererRayTracedArtificialLightsState>().SingleInstance();
        builder.RegisterType<HostRayTracedSunShadowsState>().As<IRendererRayTracedSunShadowsState>().SingleInstance();
        builder.RegisterType<HostDocumentExportMonitor>().As<IDocumentExportMonitor>().SingleInstance();
        builder.RegisterType<HostSelectionState>().AsSelf().As<ISelectionState>().SingleInstance();
        builder.RegisterType<HostCameraSyncState>().AsSelf().As<ICameraSyncState>().SingleInstance();
        builder.RegisterType<HostCameraProjectionState>().As<IEltadorCameraProjectionState>().SingleInstance();
        builder.RegisterType<HostSunSettingsUpdater>().As<ISunSettingsUpdater>().SingleInstance();
        builder.RegisterType<HostViewportSnapshotProvider>().As<IViewportSnapshotProvider>().SingleInstance();
        builder.Register(c => new HostRendererCameraObserver(c.Resolve<IEltadorInstance>(), RendererPollInterval))
            .AsSelf().As<IRendererCameraObserver>().SingleInstance();
        builder.Register(c => new HostRendererSunAndLocationObserver(c.Resolve<IEltadorInstance>(), RendererPollInterval))
            .AsSelf().As<IRendererSunAndLocationObserver>().SingleInstance();
        builder.RegisterType<HostRendererSettingsUpdater>().As<IRendererSettingsUpdater>().SingleInstance();
        builder.RegisterType<HostViewExportManager>().As<Eltador.ViewModels.ViewManagement.IViewExportManager>().SingleInstance();
        builder.Register(c => new HostThumbnailCreator(c.Resolve<IEltadorInstance>(), c.Resolve<Eltador.Integration.IViewportContextProvider>()))
            .As<IThumbnailCreator>().SingleInstance();
        builder.Register(_ => new HostHorizonTexturesProvider(Path.Combine(ApplicationFolder, "Renderer")))
            .As<IHorizonTexturesProvider>().SingleInstance();
    }

    /// <summary>The maker's base libraries' services (stubs): directories, files, time, processes, features.</summary>
    private void RegisterBaseServices(ContainerBuilder builder)
    {
        builder.Register(_ =>
            {
                var directories = new ApplicationDirectories(ApplicationFolder);
                directories.EnsureCreated();
                return directories;
            })
            .AsSelf().As<IApplicationDirectories>().SingleInstance();
        builder.RegisterType<FileSystemProvider>().As<IFileSystemProvider>().SingleInstance();
        builder.RegisterType<ZipArchiveExtractor>().AsSelf().As<IZipArchiveExtractor>().SingleInstance();
        builder.RegisterType<DeletionQueue>().As<IDeletionQueue>().SingleInstance();
        builder.RegisterType<DateTimeProvider>().As<IDateTimeProvider>().SingleInstance();
        builder.RegisterType<ProcessProvider>().As<IProcessProvider>().SingleInstance();
        builder.RegisterType<Eltador.Progress.ProgressInfo>().As<IProgressInfo>().InstancePerDependency();
        builder.Register(_ => new FeatureFlagProvider()).As<IFeatureFlagProvider>().SingleInstance();
        builder.Register(_ => new EltadorConfigurationProvider(Path.Combine(ConfigFolder, "EltadorConfiguration.json")))
            .As<IEltadorConfigurationProvider>().SingleInstance();
        builder.RegisterType<HttpProvider>().As<IHttpProvider>().SingleInstance()
            .UsingConstructor(typeof(IWebProxyProvider));
        builder.RegisterType<ExchangeableMaterialTextureFilesHelper>().AsSelf().SingleInstance();
        builder.Register(c => new MaterialEnvironment(c.Resolve<IApplicationDirectories>())).AsSelf().SingleInstance();
    }

    /// <summary>The CAD program: the CAD stand-in's module, with its first document under Documents/, and what the host derives from it.</summary>
    private void RegisterCad(ContainerBuilder builder)
    {
        builder.RegisterModule(new CadStandInModule
        {
            HostCad = CadHost,
            InitialDocumentPath = Path.Combine(DocumentsFolder, "Untitled.cad"),
        });
        builder.Register<TryGetRenderingSession>(c =>
        {
            var sync = c.Resolve<CadRenderingSync>();
            return () => sync.CurrentSession;
        }).SingleInstance();
        builder.Register(c => new HostModelLocationDataProvider(c.Resolve<IGeocodingClient>())).As<IModelLocationDataProvider>().SingleInstance();
        // The document the material editor and library work on: the one MaterialEditorDocumentProvider chooses (the
        // viewport's, else the active one). A lifetime scope that registers its own document (one editor window per
        // document) overrides it.
        builder.Register(c => c.Resolve<Eltador.ViewModels.Materials.MaterialEditorDocumentProvider>().Document
                              ?? throw new InvalidOperationException("No document is open for the material editor."))
            .As<ICadDocument>().ExternallyOwned();
    }

    /// <summary>
    /// The renderer (the renderer stand-in's module; the host starts it) and the host's one renderer window: its view
    /// model is a single instance, and the scene it shows is "the current main scene" handed to everything that takes an
    /// <see cref="EltadorScene"/> or a <c>Func&lt;EltadorScene&gt;</c>. New scenes are made only by <see cref="EltadorSceneFactory"/>.
    /// </summary>
    private static void RegisterRenderer(ContainerBuilder builder)
    {
        builder.RegisterModule(new RendererStandInModule());
        builder.RegisterType<HostRendererProgressOverlay>().AsSelf().As<IRendererProgressOverlay>().SingleInstance();
        builder.RegisterType<SiteContextState>().AsSelf().SingleInstance();
        builder.RegisterType<SiteContextModeState>().AsSelf().SingleInstance();

        builder.RegisterType<RendererWindowViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<EltadorScene>().Keyed<EltadorScene>(NewSceneKey).ExternallyOwned();
        builder.Register<EltadorSceneFactory>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            return (eltador, eltadorLoadTask, document) => context.ResolveKeyed<EltadorScene>(NewSceneKey,
                new TypedParameter(typeof(IEltadorInstance), eltador),
                new TypedParameter(typeof(Task), eltadorLoadTask),
                new TypedParameter(typeof(ICadDocument), document));
        }).SingleInstance();
        builder.Register(c => c.Resolve<RendererWindowViewModel>().Scene
                              ?? throw new InvalidOperationException("The renderer window shows no scene yet: start a rendering session on a document first."))
            .As<EltadorScene>().ExternallyOwned();
    }

    /// <summary>Sign-in, licence (always refuses) and the upload, feedback and promo-code replacements: the services module of stubs, with its data under Servers/Services.</summary>
    private void RegisterSignInAndLicence(ContainerBuilder builder)
    {
        builder.RegisterInstance(new ServicesOptions { DataFolder = Path.Combine(ServersFolder, "Services") }).AsSelf();
        builder.RegisterModule<ServicesModule>();

        // BIM Track: the client's addresses point at the local replacement server (started when first needed), set as the
        // settings are built (OnActivating), before the classes that depend on them read them.
        builder.RegisterType<BimTrackReplacementServer>().AsSelf().SingleInstance();
        builder.RegisterType<BimTrackSettings>().AsSelf().SingleInstance().OnActivating(e =>
        {
            Uri server = e.Context.Resolve<BimTrackReplacementServer>().Address;
            e.Instance.ApiBaseUrl = server.ToString();
            e.Instance.BcfBaseUrl = new Uri(server, "bcf/").ToString();
            e.Instance.AuthBaseUrl = server.ToString();
        });
    }

    /// <summary>The local replacements of the remote services, each with its folder under Servers/.</summary>
    private void RegisterServers(ContainerBuilder builder)
    {
        string Server(string name) => Path.Combine(ServersFolder, name);
        string? DataFile(string name) => File.Exists(Path.Combine(Server("SiteContext"), name)) ? Path.Combine(Server("SiteContext"), name) : null;

        builder.RegisterInstance(new CosmosClientOptions
        {
            LibraryDirectory = Path.Combine(Server("Cosmos"), "Library"),
            StoreDirectory = Path.Combine(Server("Cosmos"), "Store"),
        }).AsSelf();
        // ViewModelsModule registers CosmosModule itself; the module reads the options above.
        builder.RegisterInstance(new AssetDeploymentOptions
        {
            DataDirectory = Server("AssetDeployment"),
            BaseAddress = Environment.GetEnvironmentVariable("ELTADOR_ASSETDEPLOYMENT_URL") is { Length: > 0 } url ? url : "http://127.0.0.1:30412/",
        }).AsSelf();
        builder.RegisterModule<AssetDeploymentModule>();
        builder.RegisterModule<AssetConversionModule>();
        builder.RegisterModule<BuildingPerformanceModule>();

        builder.Register(_ => new LocalMaterialDeploymentClient(Server("Materials"))).As<IMaterialDeploymentClient>().SingleInstance();

        builder.Register(_ => new LocalGeocodingClient(DataFile("places.json"))).As<IGeocodingClient>().SingleInstance();
        builder.Register(_ => new LocalElevationProvider(DataFile("heights.json"))).As<IElevationProvider>().SingleInstance();
        builder.Register(_ => new LocalOpenStreetMapProvider(DataFile("area.osm"))).As<ISiteContextProvider>().SingleInstance();
    }
}
