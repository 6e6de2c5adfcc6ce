/*
 * Registers the asset view models, loaders and support classes with an Autofac container, so other
 * modules can resolve them by interface or by concrete type. Registrations marked SingleInstance
 * share one object per container. The rest use Autofac's default lifetime, which builds a new
 * object on each resolve. The aliased Local types supply the file-system-backed implementations
 * behind the asset definition, package, file and category interfaces.
 */
using Autofac;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.AssetsModernApi;
using FileSystemAssetDefinitionQueryProvider = Eltador.ViewModels.Assets.Local.FileSystemAssetDefinitionQueryProvider;
using LocalAssetDefinitionQueryProvider = Eltador.ViewModels.Assets.Local.LocalAssetDefinitionQueryProvider;
using LocalAssetFileProvider = Eltador.ViewModels.Assets.Local.LocalAssetFileProvider;
using LocalAssetDefinitionLoader = Eltador.ViewModels.Assets.Local.LocalAssetDefinitionLoader;
using FileSystemAssetPackageLoader = Eltador.ViewModels.Assets.Local.FileSystemAssetPackageLoader;
using LocalAssetDefinitionCache = Eltador.ViewModels.Assets.Local.LocalAssetDefinitionCache;
using LocalAssetIndex = Eltador.ViewModels.Assets.Local.LocalAssetIndex;
using LocalCategoryProvider = Eltador.ViewModels.Assets.Local.LocalCategoryProvider;

namespace Eltador.ViewModels.Assets
{
	/// <summary>
	/// Autofac module that registers all asset related view models and support classes.
	/// </summary>
	public sealed class AssetsModule : Module
	{
		/// <summary>
		/// Sets up the container by registering all view models for assets.
		/// </summary>
		/// <param name="builder">The container builder to set up.</param>
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<AssetComponentResolver>()
				.As<IAssetComponentResolver>()
				.SingleInstance();
			builder.RegisterType<AssetDefinitionParser>();
			builder.RegisterType<AssetLibraryBrowserViewModel>();
			builder.RegisterType<AssetLibrarySnapshotFactory>();
			// AsSelf together with the interface, under SingleInstance, means that resolving the
			// concrete type and resolving IAssetLibrarySourceState both return the same shared
			// object.
			builder.RegisterType<AssetLibrarySourceState>()
				.AsSelf()
				.As<IAssetLibrarySourceState>()
				.SingleInstance();
			// The nested link type is a singleton too, so only one link to the placement
			// controller is resolved per container.
			builder.RegisterType<AssetLibrarySourceState.LinkToAssetPlacementController>().SingleInstance();
			builder.RegisterType<AssetLibraryViewModel>();
			builder.RegisterType<AssetLoadingOperationManager>();
			builder.RegisterType<AssetModificator>().As<IAssetModificator>();
			builder.RegisterType<AssetNameProvider>()
				.As<IAssetNameProvider>()
				.SingleInstance();
			builder.RegisterType<AssetPlacementController>()
				.AsSelf()
				.As<IAssetPlacementController>()
				.SingleInstance();
			builder.RegisterType<AssetPlacementModeAdapter>().AsSelfAndImplementedInterfaces();
			builder.RegisterType<AssetPlacementModeProvider>().AsImplementedInterfaces();
			builder.RegisterType<AssetPlacementModeViewModelProvider>().AsImplementedInterfaces();
			// Without SingleInstance, every resolve of AssetSceneItem produces a separate scene
			// item.
			builder.RegisterType<AssetSceneItem>().AsSelfAndImplementedInterfaces();
			builder.RegisterType<AssetsLayer>();
			builder.RegisterType<AssetStaticData>();
			// Autofac can build the Func<Guid, AssetStaticData> and Func<AssetDefinition,
			// AssetStaticData> delegates from the registration on the line above, matching the
			// argument to a constructor by its type.
			builder.RegisterType<AssetStaticData.Factories>();
			builder.RegisterType<AssetViewModelFactory>();
			builder.RegisterType<CategoryIconProvider>().AsSelf().SingleInstance();
			builder.RegisterType<EltadorAssetManager>().AsSelf().SingleInstance();
			builder.RegisterType<FileSystemAssetDefinitionQueryProvider>().AsImplementedInterfaces();
			builder.RegisterType<FileSystemAssetPackageLoader>().As<IAssetPackageLoader>();
			builder.RegisterType<LocalAssetDefinitionCache>();
			builder.RegisterType<LocalAssetDefinitionLoader>().As<IAssetDefinitionLoader>();
			builder.RegisterType<LocalAssetDefinitionQueryProvider>().As<IAssetDefinitionQueryProvider>();
			builder.RegisterType<LocalAssetFileProvider>().As<IAssetFileProvider>();
			// The concrete type and Local.IAssetIndex resolve to the same index instance.
			builder.RegisterType<LocalAssetIndex>().AsSelf().As<Local.IAssetIndex>().SingleInstance();
			builder.RegisterType<LocalCategoryProvider>().As<IFileSystemCategoryProvider>().SingleInstance();

			builder.RegisterType<GenericPlacementMode>();

			// Both renderer interfaces are served by one shared provider object, so data exposed
			// through either interface comes from the same instance.
			builder.RegisterType<AssetRendererDataProvider>().As<IAssetRendererDataProvider>().As<IAssetRendererDefinitionProvider>().SingleInstance();
		}
	}
}
