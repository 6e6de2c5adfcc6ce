/*
 * Holds the services that customization view models need and supplies them with every new
 * instance. Each call to Generate builds an independent view model for the given instances and
 * variant, wired to the scene's asset layer.
 */
using System.Collections.Generic;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary
{
	public sealed class AssetCustomizationsViewModelFactory
	{
		private readonly IAssetRendererDefinitionProvider _definitionProvider;
		private readonly IAssetRendererDataProvider _dataProvider;
		private readonly AssetLoader _assetLoader;
		private readonly EltadorScene _scene;

		public AssetCustomizationsViewModelFactory(IAssetRendererDefinitionProvider definitionProvider, IAssetRendererDataProvider dataProvider,
												   AssetLoader assetLoader, EltadorScene scene)
		{
			_definitionProvider = definitionProvider;
			_dataProvider = dataProvider;
			_assetLoader = assetLoader;
			_scene = scene;
		}

		public AssetCustomizationsViewModel Generate(IEnumerable<AssetSceneItem> instances, AssetViewModel asset, int variantIndex)
		{
			// The asset layer passed in is the scene's Assets, which is where the view model
			// applies customization edits and batches scene updates.
			return new AssetCustomizationsViewModel(instances, asset, variantIndex, _definitionProvider, _dataProvider, _assetLoader, _scene.Assets);
		}
	}
}
