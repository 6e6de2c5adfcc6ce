/*
 * Builds the Autofac registrations for the view-model layer in one pass. An assembly scan first
 * registers every concrete type under its interfaces and itself, then explicit registrations give
 * chosen types their lifetimes. By default Autofac lets the last registration of a service win, so
 * the explicit lines must stay after the scan to replace its per-dependency defaults.
 * SingleInstance types are shared by the whole container, InstancePerLifetimeScope view models get
 * one instance per scope, and types given no lifetime get a new instance on every resolve.
 */
using System.Reflection;
using Autofac;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.ViewModels.MaterialLibrary;
using Eltador.VideoRecording;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Bim;
using Eltador.ViewModels.Collaboration;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.Materials.ExchangeableImport;
using Eltador.ViewModels.Materials.Listing;
using Eltador.ViewModels.Materials.Textures;
using Eltador.ViewModels.RendererAssetLibrary;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.SiteContext;
using Eltador.ViewModels.VideoRecording;
using Eltador.ViewModels.ViewManagement;
using Eltador.WorldTransfer;
using Eltador.SiteContext;
using Eltador.ViewModels.BimTrack;

namespace Eltador.ViewModels;

public static class Bootstrapper
{
    /// <summary>
    /// Registers all viewmodel types by autowiring
    /// </summary>
    /// <param name="builder">Autofac container builder instance</param>
    public static void RegisterViewModelTypes(this ContainerBuilder builder)
    {
        // Scans this assembly and registers every concrete type under its interfaces and itself
        // with the default instance-per-dependency lifetime. MaterialEntry is left out, the two
        // types that only their own factory methods create are left out, and
        // RendererExportMaterialCreator is registered explicitly further down.
        builder.RegisterAssemblyTypes(typeof(Bootstrapper).Assembly)
            .Except<MaterialEntry>()
            .Except<Uploads.FailedUploadMigrationViewModel>()
            .Except<MaterialPreviewScene>()
            .Except<RendererExportMaterialCreator>()
            .AsImplementedInterfaces()
            .AsSelf();

        // Each explicit line overrides the scan only for the services it names. An interface that
        // a type implements but that is not named here still resolves through the scanned
        // per-dependency registration.
        builder.RegisterType<CadViewsProvider>().SingleInstance();
        builder.RegisterType<FavoriteViewSyncer>().As<IFavoriteViewSyncer>().SingleInstance();
        builder.RegisterType<TextureCache>().As<ITextureCache>().SingleInstance();
        builder.RegisterType<TextureSlotCollector>().As<ITextureSlotCollector>().SingleInstance();
        // Naming the interface and the concrete type on one registration makes both resolve to the
        // same shared instance, not to two separate singletons.
        builder.RegisterType<MaterialImporter>().As<IMaterialImporter>().AsSelf().SingleInstance();
        builder.RegisterType<RecentlyImportedMaterialCache>().AsSelf().SingleInstance();
        builder.RegisterType<SelectedMaterialCache>().As<ISelectedMaterialCache>().SingleInstance();
        builder.RegisterType<MaterialEntrySelectionHandler>().As<IMaterialEntrySelectionHandler>().SingleInstance();
        builder.RegisterType<MaterialEntryProvider>().As<IMaterialEntryProvider>().SingleInstance();
        builder.RegisterType<CategoryIconProvider>().As<IOfflineCategoryProvider>().SingleInstance();
        builder.RegisterType<BimTrackSettings>().SingleInstance();
        
        builder.RegisterType<VideoEditor>().As<IVideoEditor>().SingleInstance();

        // No lifetime is given, so each resolve creates a new creator. Because the scan excludes
        // this type, these registrations make it reachable only as IRendererMaterialCreator, not
        // as itself.
        builder.RegisterType<RendererExportMaterialCreator>().As<IRendererMaterialCreator>();
        builder.RegisterType<AssetLibraryModeController>().AsSelf().SingleInstance();
        builder.RegisterType<MaterialFavoritesManager>().AsSelf().SingleInstance();
        builder.RegisterType<AssetPlacementController>().AsSelf().As<IAssetPlacementController>().SingleInstance();
        builder.RegisterType<EltadorAssetManager>().AsSelf().SingleInstance();
        builder.RegisterType<OfflineAssetDownloader>().AsSelf().SingleInstance();
        builder.RegisterType<OfflineAssetDownloadObserverRegistry>().AsSelf().SingleInstance();
        builder.RegisterType<RendererNativeMassingsWorldState>().As<IRendererNativeMassingsWorldState>().SingleInstance();

        // One shared updater serves both interfaces, so any state it changes is what
        // IRendererWorldState consumers read.
        builder.RegisterType<RendererWorldUpdater>().As<IRendererWorldUpdater>().As<IRendererWorldState>().SingleInstance();
        builder.RegisterType<RendererAssetWorldState>().As<IRendererAssetWorldState>().SingleInstance();

        builder.RegisterType<SiteContextController>().As<ISiteContextController>().SingleInstance();
        builder.RegisterType<SiteContextStorage>().As<ISiteContextStorage>().SingleInstance();
        builder.RegisterType<SiteContextVisualizer>().As<ISiteContextVisualizer>().SingleInstance();


        // Scoped view models are created once per lifetime scope; resolving one from the root
        // container keeps a single instance for the container's lifetime.
        builder.RegisterType<VideoEditorViewModel>().InstancePerLifetimeScope();
        builder.RegisterType<DocumentSelectViewModel>().InstancePerLifetimeScope();
        builder.RegisterType<SiteContextPanelViewModel>().InstancePerLifetimeScope();
        // AssetModificator keeps the default per-dependency lifetime, so every consumer gets its
        // own instance.
        builder.RegisterType<AssetModificator>().As<IAssetModificator>();
        builder.RegisterType<AssetTransformationViewModel>().InstancePerLifetimeScope();
        builder.RegisterType<AssetLibraryPanelViewModel>().InstancePerLifetimeScope();
        // This manager is a singleton while the placement controls view model next to it is
        // scoped, so every scope shares one manager.
        builder.RegisterType<MultiAssetPlacementManager>().As<IMultiAssetPlacementManager>().SingleInstance();
        builder.RegisterType<MultiAssetPlacementControlsViewModel>().InstancePerLifetimeScope();
        builder.RegisterType<BimPanelViewModel>().InstancePerLifetimeScope();
        builder.RegisterType<RpcReplacementProvider>().As<IRpcReplacementProvider>().SingleInstance();
        builder.RegisterType<RpcParser>().AsSelf().SingleInstance();


        // The BIM Track client and its HTTP and OAuth providers are each one shared instance for
        // the whole container.
        builder.RegisterType<BimTrackApiClient>().As<IBimTrackApiClient>().SingleInstance();
        builder.RegisterType<BimTrackHttpProvider>().AsSelf().SingleInstance();
        builder.RegisterType<BimTrackOAuthProvider>().AsSelf().SingleInstance();

        builder.RegisterType<CollaborationSettingsProvider>().As<ICollaborationSettingsProvider>().SingleInstance();
        builder.RegisterType<CollaborationLocalSettingsStore>().AsSelf().SingleInstance();
    }
}
