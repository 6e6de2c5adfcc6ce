/*
 * Autofac module that registers the materials view models, texture slots, texture source providers
 * and import/export helpers. Registrations without a lifetime give a new instance on each resolve,
 * so every editor, list and material view model gets its own state. The caches, the selection
 * handler and the texture slot collector are single instances shared by the whole container. The
 * entry provider and the importer live once per lifetime scope.
 */
using Autofac;
using Eltador.ViewModels.Materials.ExchangeableExport;
using Eltador.ViewModels.Materials.Listing;
using Eltador.ViewModels.Materials.Textures;
using Eltador.ViewModels.Materials.Textures.TextureSourceProvider;

namespace Eltador.ViewModels.Materials {
    public sealed class MaterialsModule : Module {
        protected override void Load(ContainerBuilder builder) {
            // Both helpers are registered only as their own class, so consumers must ask for the
            // class and not an interface.
            builder.RegisterType<ExchangeableMaterialTextureTempFilesHelper>();
            builder.RegisterType<Eltador.FileFormats.ExchangeableMaterials.ExchangeableMaterialTextureFilesHelper>();

            builder.RegisterType<GlassMaterialViewModel>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<MaterialEditorViewModel>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<MaterialEditorWindowViewModel>().AsSelfAndImplementedInterfaces();
            // Registered only as its class, so it can be resolved only by its class and not
            // through an interface.
            builder.RegisterType<TextureCoordinateMaterialViewModel>();
            builder.RegisterType<ProxyAlbedoMaterialViewModel>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<ProxyBumpMaterialViewModel>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<ProxyGrassMaterialViewModel>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<ProxyIlluminationMaterialViewModel>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<ProxyReflectiveMaterialViewModel>().AsSelfAndImplementedInterfaces();
            // Each resolve gives a new loader, and ProxyAlbedoMaterialViewModel binds the one it
            // receives to its own slot, so slots never share a loader.
            builder.RegisterType<ProxyTextureSlotLoader>();
            builder.RegisterType<ProxyTransparencyMaterialViewModel>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<ProxyWaterMaterialViewModel>().AsSelfAndImplementedInterfaces();
            // One cache for the whole container, so imports recorded in one document's scope are
            // seen by every other scope.
            builder.RegisterType<RecentlyImportedMaterialCache>().AsSelf().SingleInstance();
            // Exposed only through the interface, and shared container-wide.
            builder.RegisterType<SelectedMaterialCache>()
                .As<ISelectedMaterialCache>()
                .SingleInstance();

            builder.RegisterType<ExchangeableMaterialExporter>().AsImplementedInterfaces();
            builder.RegisterType<ExportedMaterialConverter>();
            // One provider and one importer per lifetime scope: they serve the scope's document,
            // which a container-wide single instance could not take from a per-document scope, and
            // the list and the editor of one scope share the provider's suspension and icon updates.
            builder.RegisterType<MaterialEntryProvider>().AsImplementedInterfaces().InstancePerLifetimeScope();
            builder.RegisterType<Eltador.ViewModels.Materials.ExchangeableImport.MaterialImporter>()
                .As<Eltador.ViewModels.Materials.ExchangeableImport.IMaterialImporter>().AsSelf().InstancePerLifetimeScope();
            // Unlike the per-scope entry provider, this single instance is shared across all
            // scopes.
            builder.RegisterType<MaterialEntrySelectionHandler>()
                .As<IMaterialEntrySelectionHandler>()
                .SingleInstance();
            builder.RegisterType<MaterialListViewModel>().AsSelfAndImplementedInterfaces();
            // A new slot on each resolve, so each material view model that takes a slot in its
            // constructor edits its own texture.
            builder.RegisterType<AlbedoTextureSlot>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<AlphaMaskExtractor>().AsImplementedInterfaces();
            builder.RegisterType<BumpTextureSlot>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<LegacyTextureMaskExtraction>().AsImplementedInterfaces();
            builder.RegisterType<MaskTextureSlot>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<MaterialTextureTransformationStyleProvider>().AsImplementedInterfaces();
            builder.RegisterType<RoughnessTextureSlot>().AsSelfAndImplementedInterfaces();
            // A single collector for the container, reachable only through ITextureSlotCollector.
            builder.RegisterType<TextureSlotCollector>().As<ITextureSlotCollector>().SingleInstance();
            builder.RegisterType<TextureSlotFileValidator>().AsImplementedInterfaces();

            // Source providers
            builder.RegisterType<AlbedoTextureSourceProvider>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<BumpTextureSourceProvider>().AsSelfAndImplementedInterfaces();
            // Registered only under its interfaces, so consumers receive it through an interface
            // rather than by class.
            builder.RegisterType<FallbackImageProvider>().AsImplementedInterfaces();
            builder.RegisterType<MaskTextureSourceProvider>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<RoughnessTextureSourceProvider>().AsSelfAndImplementedInterfaces();
        }
    }
}
