/*
 * Configures the Autofac registrations for the view-model layer. Load first sets the platform
 * registration namespaces, then registers this layer's own services, then adds the settings,
 * assets, collaboration, materials and Cosmos modules, and finally maps two Cosmos client
 * interfaces. RegisterServices is a flat list of type-to-service mappings with lifetimes. One
 * mapping builds its component with a factory lambda that reads a setting, and another attaches an
 * activation hook. The registrations share no state beyond the builder, but order matters where
 * two registrations expose the same service, because Autofac returns the last one registered when
 * a single instance is resolved.
 */
using System;
using Autofac;
using Chaos.Cosmos.Client;
using Eltador.Cad.Documents;
using Eltador.Content;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Localization;
using Eltador.Integration;
using Eltador.Network;
using Eltador.Settings;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using Eltador.ViewModels.Auralization;
using Eltador.ViewModels.AutoQaPerformance;
using Eltador.ViewModels.Bim;
using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.BuildingPerformance;
using Eltador.ViewModels.Collaboration;
using Eltador.ViewModels.Cosmos;
using Eltador.ViewModels.CustomObjects;
using Eltador.ViewModels.EltadorViews;
using Eltador.ViewModels.Feedback;
using Eltador.ViewModels.GeneralSettings;
using Eltador.ViewModels.License;
using Eltador.ViewModels.Licensing;
using Eltador.ViewModels.LightManagement;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.MaterialLibrary;
using Eltador.ViewModels.Panorama;
using Eltador.ViewModels.PaperModel;
using Eltador.ViewModels.Presets;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Renderer.Help;
using Eltador.ViewModels.RendererAssetLibrary;
using Eltador.ViewModels.RendererAssetLibrary.Cosmos;
using Eltador.ViewModels.Revit;
using Eltador.ViewModels.Screenshot;
using Eltador.ViewModels.Settings;
using Eltador.ViewModels.Settings.RendererWindow;
using Eltador.ViewModels.Settings.Visual;
using Eltador.ViewModels.SiteContext;
using Eltador.ViewModels.Standalone;
using Eltador.ViewModels.Uploads;
using Eltador.ViewModels.UploadsMigration;
using Eltador.ViewModels.VideoRecording;
using Eltador.ViewModels.ViewManagement;
using Eltador.ViewModels.ViewManagement.Cad;
using Eltador.ViewModels.WebStandalone;
using Eltador.Standalone;
using Eltador.VideoRecording;
using ReactiveUI;
using Eltador.ViewModels.AssetsModernApi;

namespace Eltador.ViewModels
{
  /// <summary>
  /// Autofac calls Load when this module is applied to a ContainerBuilder, so everything here takes
  /// effect only through that call.
  /// </summary>
  public sealed class ViewModelsModule : Module
  {
    /// <summary>
    /// Order of steps: platform namespaces, own services, nested modules, then the Cosmos client
    /// mappings last so they sit on top of whatever CosmosModule registers.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
      // Set first, ahead of every registration this module makes or pulls in.
      PlatformRegistrationManager.SetRegistrationNamespaces(RegistrationNamespace.Avalonia);

      // Own services come before the nested modules, so a nested module that registers one of the
      // same services becomes the default for that service.
      RegisterServices(builder);

      builder.RegisterModule<SettingsModule>();
      builder.RegisterModule<AssetsModule>();
      builder.RegisterModule<CollaborationModule>();
      builder.RegisterModule<MaterialsModule>();

      builder.RegisterModule<CosmosModule>();
      // Registered after CosmosModule, so these two mappings win over any mapping that module
      // makes for the same interfaces; both are single instances shared across the container.
      builder.RegisterType<CosmosClientContextFactory>().As<ICosmosClientContextFactory>().SingleInstance();
      builder.RegisterType<CosmosAssetDataProvider>().As<ICosmosAssetDataProvider>().SingleInstance();
    }

    /// <summary>
    /// Lifetimes used below: SingleInstance gives one shared instance per container,
    /// InstancePerLifetimeScope one per scope, and no lifetime call gives a new instance on every
    /// resolve. A registration that uses As&lt;T&gt;() exposes only T, not the concrete type,
    /// unless AsSelf() is added as well.
    /// </summary>
    private static void RegisterServices(ContainerBuilder builder)
    {
      //settings
      builder.RegisterType<EmbeddedSettingSerializer>().SingleInstance();
      builder.RegisterType<EmbeddedSettingsProvider>().AsSelfAndImplementedInterfaces();
      builder.RegisterType<EmbeddedSettingsProviderFactory>().As<IEmbeddedSettingsProviderFactory>().SingleInstance();
      // Exposed only as ILegacySettingsImporter, so asking the container for the concrete importer
      // type fails.
      builder.RegisterType<LegacySettingsImporter>().As<ILegacySettingsImporter>().SingleInstance();
      builder.RegisterType<RendererSettingsSetter>();
      // One SingleInstance registration exposing both the interface and the concrete type, so
      // callers asking for either get the same object and settings state is not split in two; the
      // logger factory below resolves it through the interface.
      builder.RegisterType<SettingsDataProvider>().As<ISettingsDataProvider>().AsSelf().SingleInstance();
      builder.RegisterType<SettingsImporterExporter>().SingleInstance();
      builder.RegisterType<SkyboxValidator>().AsSelf().SingleInstance();
      builder.RegisterType<VisualSettingsManager>().SingleInstance();

      // Written with the EltadorSettings.Legacy prefix because that namespace is not imported at
      // the top of the file.
      builder.RegisterType<EltadorSettings.Legacy.FileSystemSettingsProvider>().As<EltadorSettings.Legacy.ISettingsProvider>().SingleInstance();
      builder.RegisterType<EltadorSettings.Legacy.SettingsConverter>().As<EltadorSettings.Legacy.ISettingsConverter>().SingleInstance();
      builder.RegisterType<EltadorSettings.Legacy.SettingsSanitizer>().As<EltadorSettings.Legacy.ISettingsSanitizer>().SingleInstance();

      //language
      builder.RegisterType<FixedCultureLanguagesProvider>().AsSelfAndImplementedInterfaces();

      //Views models
      builder.RegisterType<CadWorldLayer>();
      // One instance per lifetime scope, so views resolved inside the same scope share a document
      // selection.
      builder.RegisterType<DocumentSelectViewModel>().InstancePerLifetimeScope();
      builder.RegisterType<FirstStepsViewModel>();
      builder.RegisterType<ImageLoader>().As<IImageLoader>().SingleInstance();
      builder.RegisterType<NewContentItemManager>().As<INewContentItemManager>().SingleInstance();
      builder.RegisterType<StandaloneGeneratorCustomizationProvider>().AsImplementedInterfaces();
      builder.RegisterType<VideoTextureHandler>().As<IVideoTextureHandler>().SingleInstance();
      builder.RegisterType<WebProxyProvider>().As<IWebProxyProvider>().SingleInstance();

      builder.RegisterTypeForWindows(typeof(StandaloneGenerator), r => r.As<IStandaloneGenerator>());

      //AssetLibrary
      builder.RegisterType<CosmosBrowserViewModel>();
      builder.RegisterType<CustomAssetLibraryViewModel>();
      builder.RegisterType<RendererCosmosBrowserViewModel>();
      builder.RegisterType<RendererCustomAssetLibraryViewModel>();
      builder.RegisterType<NoAuralizationLogic>().AsSelfAndImplementedInterfaces();
      // Registered after NoAuralizationLogic, so if that type also exposes IAuralizationLogic,
      // this shared instance is still the default for it.
      builder.RegisterType<SimpleAuralizationLogic>().As<IAuralizationLogic>().SingleInstance();
      // Because the registration is SingleInstance, this lambda runs once, at the first resolve.
      // The setting is read only then; changing it later does not change which logger the
      // container hands out.
      builder.Register<IAutoQaPerformanceLogger>(ctx =>
      {
        var settings = ctx.Resolve<ISettingsDataProvider>();

        // The setting's value must be a SingleValueObject<bool>, or the cast throws at first
        // resolve. Example: with true, an AutoQaPerformanceLogger is built with the application
        // directories; with false, the branch is skipped and the empty logger is returned.
        if (((SingleValueObject<bool>)settings.CurrentSettingsData.GetSetting<Setting.EnableAutoQaPerformanceLogger>().Value).Value)
          return new AutoQaPerformanceLogger(ctx.Resolve<IApplicationDirectories>());

        // The fallback needs no dependencies, so IApplicationDirectories is resolved only when
        // logging is on.
        return new EmptyAutoQaPerformanceLogger();
      }).As<IAutoQaPerformanceLogger>().SingleInstance();

      builder.RegisterType<BimElementsAggregator>();
      builder.RegisterType<BimGeometryListViewModel>();
      builder.RegisterType<BimPanelViewModel>().InstancePerLifetimeScope();
      builder.RegisterType<CachedBimDataProvider>().As<ICachedBimDataProvider>().SingleInstance();
      builder.RegisterType<BimTrackApiClient>().As<IBimTrackApiClient>().SingleInstance();
      builder.RegisterType<BimTrackHttpProvider>().AsSelf().SingleInstance();
      builder.RegisterType<BimTrackOAuthProvider>().AsSelf().SingleInstance();
      builder.RegisterType<BuildingPerformanceState>().AsSelf().SingleInstance();
      // The serializer is registered only on Windows, and resolving it elsewhere fails; the
      // activation hook below repeats the same check for that reason.
      if (OperatingSystem.IsWindows())
        builder.RegisterType<ImpactRoomDataSerializer>().InstancePerLifetimeScope();
      // One engine per lifetime scope, so the OnActivated hook runs once per scope, right after
      // the engine is first created there.
      builder.RegisterType<BuildingPerformanceEngine>().As<IBuildingPerformanceEngine>().InstancePerLifetimeScope().OnActivated(e =>
      {
        // The resolved serializer is not kept. The resolve only forces its per-scope instance to
        // be created alongside the engine, and only for developer projects on Windows. The Windows
        // test comes first, so IProjectSettings is never resolved on other platforms.
        if (OperatingSystem.IsWindows() && e.Context.Resolve<IProjectSettings>().IsDeveloper)
          e.Context.Resolve<ImpactRoomDataSerializer>();
      });
      builder.RegisterType<ThermalComfortLayer>();
      builder.RegisterType<RoomDetectionHandler>().AsSelf().InstancePerLifetimeScope();
      builder.RegisterType<SectionToolWindowViewModel>().AsSelf().InstancePerLifetimeScope();
      // Within one scope, the concrete type and the interface give the same view model.
      builder.RegisterType<BuildingPerformanceSettingsViewModel>().AsSelf().As<IBuildingPerformanceSettingsViewModel>().InstancePerLifetimeScope();

      //Models
      builder.RegisterType<CustomObjectsViewModel>();
      builder.RegisterType<ExternalDocumentEditViewModel>();
      builder.RegisterType<LightEditViewModel>();
      builder.RegisterType<SoundEditViewModel>();

      builder.RegisterType<EmbeddedEltadorViewsProvider>().AsImplementedInterfaces();
      builder.RegisterType<EmbeddedEltadorViewsProviderFactory>().As<IEmbeddedEltadorViewsProviderFactory>().SingleInstance();
      builder.RegisterType<EmbeddedEltadorViewsSerializer>().SingleInstance();
      builder.RegisterType<EltadorViewsSerializer>().As<IEltadorViewsSerializer>().SingleInstance();
      builder.RegisterType<TypeNameResolver>().As<ITypeNameResolver>().SingleInstance();

      builder.RegisterType<FeedbackViewModel>();
      builder.RegisterType<SmartLogFileFilter>();
      builder.RegisterType<TrialSurveyViewModel>();

      builder.RegisterType<DeveloperSettingsViewModel>();
      builder.RegisterType<NetworkSettingsViewModel>();
      // Qualified because both GeneralSettings and Settings.RendererWindow are imported and each
      // holds a PreferencesSettingsViewModel. The same clash exists for RenderingSettingsViewModel
      // with Settings.Visual, which is why both appear with namespace prefixes here and further
      // down.
      builder.RegisterType<GeneralSettings.PreferencesSettingsViewModel>();
      builder.RegisterType<GeneralSettings.RenderingSettingsViewModel>();
      // A single shared observer, so it is created at most once per container however many
      // consumers depend on it.
      builder.RegisterType<ReplaceRpcSettingObserver>().SingleInstance();
      builder.RegisterType<RevitSettingsViewModel>();

      builder.RegisterType<LicenseAcceptanceViewModel>();
      builder.RegisterType<LicenseAcceptanceProvider>().As<ILicenseAcceptanceProvider>().SingleInstance();

      builder.RegisterType<LicensingViewModel>();

      //LightManagement
      builder.RegisterType<EmbeddedLightPresetsProviderFactory>().As<IEmbeddedLightPresetsProviderFactory>().SingleInstance();
      builder.RegisterType<EmbeddedLightPresetsProvider>().As<IEmbeddedLightPresetsProvider>().SingleInstance();

      // Exposed only through the closed generic interface. Consumers must ask for
      // IEmbeddedDataSerializer<LightPreset>; the concrete serializer type cannot be resolved on
      // its own.
      builder.RegisterType<EmbeddedLightPresetsSerializer>().As<IEmbeddedDataSerializer<LightPreset>>().SingleInstance();

      // Qualified because a bare LightManagement inside this namespace names the imported
      // LightManagement namespace, not the class.
      builder.RegisterType<LightManagement.LightManagement>().As<ILightManagement>().SingleInstance();

      //MaterialLibrary
      builder.RegisterType<MaterialDefinitionLoader>();
      builder.RegisterType<MaterialDefinitionViewModel>();
      builder.RegisterType<MaterialFavoritesManager>().AsSelf().SingleInstance();
      builder.RegisterType<MaterialLibraryViewModel>();
      builder.RegisterType<MaterialLoadingOperationManager>();

      //Materials
      builder.RegisterType<Materials.AIMaterialGenerator.AIMaterialGeneratorViewModel>();
      // Transient, so each generator view model that depends on the converter gets its own
      // instance.
      builder.RegisterType<Materials.AIMaterialGenerator.AIMaterialGeneratorConverter>().As<Materials.AIMaterialGenerator.IAIMaterialGeneratorConverter>();
      // The creator is new on every resolve, while the provider registered next is one shared
      // instance.
      builder.RegisterType<PanoramaCreator>().As<IPanoramaCreator>();
      builder.RegisterType<PanoramaProvider>().As<IPanoramaProvider>().SingleInstance();
      // Per scope, unlike the metadata and filter providers and the customization state below,
      // which are shared across the whole container.
      builder.RegisterType<PaperModelMaterialProvider>().InstancePerLifetimeScope();
      builder.RegisterType<PaperModelMetadataProvider>().As<IPaperModelMetadataProvider>().SingleInstance();
      builder.RegisterType<PaperModelFilterProvider>().As<IPaperModelFilterProvider>().SingleInstance();
      builder.RegisterType<PaperModelCustomizationState>().SingleInstance();

      builder.RegisterType<Presets.PresetsPanelViewModel>();
      builder.RegisterType<Presets.PresetViewModel>();

      //Renderer
      builder.RegisterType<AssetLoader>().AsSelf().SingleInstance();
      builder.RegisterType<BumpMapTypeDetector>().AsSelfAndImplementedInterfaces();
      builder.RegisterType<CadMaterialConverter>();
      builder.RegisterType<ExportMaterialCreator>().AsSelfAndImplementedInterfaces();
      builder.RegisterType<IesLightCache>().SingleInstance();
      builder.RegisterType<LatitudeLongitudeNorthAngleEqualityComparer>().AsSelfAndImplementedInterfaces();
      builder.RegisterType<LoadingPanelViewModel>();
      builder.RegisterType<RendererExportMaterialCreator>().As<IRendererMaterialCreator>();
      builder.RegisterType<RendererMaterialConverter>();
      builder.RegisterType<RendererWindowViewModel>();
      builder.RegisterType<RpcParser>().AsSelf().SingleInstance();
      builder.RegisterType<RpcReplacementProvider>().As<IRpcReplacementProvider>().SingleInstance();
      builder.RegisterType<TextureCache>().As<ITextureCache>().SingleInstance();
      builder.RegisterType<TextureConverter>();
      // These state objects are single instances, so every view model that resolves one reads and
      // changes the same state.
      builder.RegisterType<EltadorViewIdManager>().SingleInstance();
      builder.RegisterType<PanoramaCaptureState>().SingleInstance();
      builder.RegisterType<ScreenshotCaptureState>().SingleInstance();
      builder.RegisterType<StandaloneExportState>().SingleInstance();

      builder.RegisterType<HelpPanelState>().SingleInstance();
      builder.RegisterType<HelpPanelViewModel>();

      builder.RegisterType<AssetCustomizationsViewModelFactory>();
      builder.RegisterType<AssetInstanceGroupEditingViewModel>().AsSelfAndImplementedInterfaces();
      builder.RegisterType<AssetInstanceGroupViewModel>().AsSelfAndImplementedInterfaces();
      builder.RegisterType<AssetLibraryPanelViewModel>().InstancePerLifetimeScope();
      builder.RegisterType<AssetPlacementDefinition>();
      builder.RegisterType<AssetSelectionViewModel>().InstancePerLifetimeScope();
      builder.RegisterType<AssetTransformationViewModel>().InstancePerLifetimeScope();
      // Within one scope, the concrete view model and IMultiAssetPlacementControls give the same
      // object. The placement manager on the next line is shared across all scopes.
      builder.RegisterType<MultiAssetPlacementControlsViewModel>().AsSelf().As<IMultiAssetPlacementControls>().InstancePerLifetimeScope();
      builder.RegisterType<MultiAssetPlacementManager>().As<IMultiAssetPlacementManager>().SingleInstance();
      builder.RegisterType<PartialAssetCustomizationViewModel>().AsSelfAndImplementedInterfaces();
      builder.RegisterType<SelectiveAssetCustomizationViewModel>().AsSelfAndImplementedInterfaces();


      builder.RegisterType<AssetPreviewProvider>();
      builder.RegisterType<LinkFamilyToAssetAggregator>();
      builder.RegisterType<LinkFamilyToAssetViewModel>();

      builder.RegisterType<BatchRenderingViewModel>();
      builder.RegisterType<PerspectiveViewsProvider>();
      builder.RegisterType<ViewSelectorViewModel>();

      builder.RegisterType<AccountSettingsViewModel>();
      builder.RegisterType<CustomizationSettingsViewModel>();
      builder.RegisterType<DevicesSettingsViewModel>();
      builder.RegisterType<Settings.RendererWindow.PreferencesSettingsViewModel>();
      builder.RegisterType<AtmosphereSettingsViewModel>();
      builder.RegisterType<CaptureSettingsViewModel>();
      builder.RegisterType<ImageSettingsViewModel>();
      builder.RegisterType<Settings.Visual.RenderingSettingsViewModel>();
      builder.RegisterType<RenderModeViewModel>();
      builder.RegisterType<SkySettingsViewModel>();
      builder.RegisterType<VisualSettingsViewModel>();
      builder.RegisterType<Settings.Visual.PaperModelSettingsViewModel>();

      //Site context
      builder.RegisterType<SiteContextController>().As<ISiteContextController>().SingleInstance();
      builder.RegisterType<SiteContextDownloader>();
      builder.RegisterType<SiteContextImportDialogViewModel>();
      builder.RegisterType<SiteContextPanelViewModel>().InstancePerLifetimeScope();
      builder.RegisterType<SiteContextStorage>().As<ISiteContextStorage>().SingleInstance();
      builder.RegisterType<SiteContextLayer>();

      // The exporter is one shared instance, while the scene data provider and standalone exporter
      // are created on every resolve.
      builder.RegisterType<SceneDataExporter>().SingleInstance();
      builder.RegisterType<SceneDataProvider>().As<ISceneDataProvider>();
      builder.RegisterType<StandaloneExporter>().As<IStandaloneExporter>();

      builder.RegisterType<PanoramaManagementViewModel>();
      builder.RegisterType<PanoramaViewModelFactory>();
      builder.RegisterType<UploadManagementViewModel>();
      builder.RegisterType<WebStandaloneManagementViewModel>();

      // The migration state and its data provider are each a single instance, so all consumers see
      // one migration state.
      builder.RegisterType<UploadsMigrationState>().SingleInstance();
      builder.RegisterType<UploadsMigrationDataProvider>().As<IUploadsMigrationDataProvider>().SingleInstance();

      builder.RegisterType<VideoEditor>().As<IVideoEditor>().SingleInstance();
      builder.RegisterType<VideoEditorGridlineManager>().SingleInstance();
      // One editor view model per scope, while the IVideoEditor and the gridline manager behind it
      // are shared container-wide.
      builder.RegisterType<VideoEditorViewModel>().InstancePerLifetimeScope();

      builder.RegisterType<CadViewsProvider>().SingleInstance();
      builder.RegisterType<EltadorViewDataManager>().As<IEltadorViewDataManager>().SingleInstance();
      // Callers asking for IViewportContextProvider or for the concrete type receive the same
      // shared instance.
      builder.RegisterType<ViewportContextProvider>().As<IViewportContextProvider>().AsSelf().SingleInstance();
      builder.RegisterType<FavoriteViewNavigationHandler>();
      builder.RegisterType<FavoriteViewProvider>().As<IFavoriteViewProvider>().SingleInstance();
      builder.RegisterType<ViewItemEditViewModel>();
      builder.RegisterType<ViewItemViewModel>();
      builder.RegisterType<ViewItemViewModelAggregator>();
      builder.RegisterType<ViewManagementPanelViewModel>();
      builder.RegisterTypeForWindows(typeof(ViewListViewModel));

      // Registered last. No other registration in this module exposes IWebStandaloneProvider, so
      // this single instance is the one resolved for it.
      builder.RegisterType<WebStandaloneProvider>().As<IWebStandaloneProvider>().SingleInstance();
    }
  }
}
