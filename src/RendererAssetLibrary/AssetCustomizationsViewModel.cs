/*
 * Builds the material-customization editors for one asset variant shared by a set of placed
 * instances, and writes edits back to those instances. The first read of MaterialCustomizations
 * starts a single asynchronous load. That load downloads the asset data if needed, reads the
 * renderer definition, unpacks materials and creates a partial or selective editor per
 * customizable submesh. When any editor changes state, its settled values are copied into every
 * instance inside one scene batch update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.FileFormats.AssetFormat;
using Eltador.Materials;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Customization;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary
{
	public sealed class AssetCustomizationsViewModel : ObservableObject
	{
		private readonly AssetSceneItem[] _instances;
		private readonly AssetViewModel _asset;
		private readonly int _variantIndex;
		private readonly IAssetRendererDefinitionProvider _definitionProvider;
		private readonly IAssetRendererDataProvider _dataProvider;
		private readonly AssetLoader _assetLoader;
		private readonly AssetsLayer _assetsLayer;
		private Task _itemsLoadTask;
		private object _loadSync;
		private bool _itemsLoadTaskInitialized;
		private IReadOnlyList<IAssetMaterialCustomizationViewModel> _materialCustomizations;
		private Exception _loadError;

		public IReadOnlyList<IAssetMaterialCustomizationViewModel> MaterialCustomizations
		{
			get
			{
				// EnsureInitialized runs the load only once, even when several threads read at
				// once, and it creates the lock object if _loadSync is null. The getter returns
				// straight away, so it may return null until the load finishes and sets the
				// property, which raises the change notification.
				LazyInitializer.EnsureInitialized(ref _itemsLoadTask, ref _itemsLoadTaskInitialized, ref _loadSync, LoadCustomizationDataAsync);
				return _materialCustomizations;

			}
			private set => SetProperty(ref _materialCustomizations, value);
		}

		public Exception LoadError
		{
			get => _loadError;
			private set
			{
				if (SetProperty(ref _loadError, value))
					RaisePropertyChanged(nameof(HasLoadError));
			}
		}
		public bool HasLoadError => LoadError != null;

		public AssetCustomizationsViewModel(
			IEnumerable<AssetSceneItem> instances, 
			AssetViewModel asset,
			int variantIndex,
			IAssetRendererDefinitionProvider definitionProvider,
			IAssetRendererDataProvider dataProvider,
			AssetLoader assetLoader,
			AssetsLayer assetsLayer)
		{
			_instances = instances.ToArray();
			_asset = asset;
			_variantIndex = variantIndex;
			_definitionProvider = definitionProvider;
			_dataProvider = dataProvider;
			_assetLoader = assetLoader;
			_assetsLayer = assetsLayer;

			if (!asset.Variants[variantIndex].HasMaterialCustomization)
			{
				// Marking the task as initialized makes EnsureInitialized skip loading, so
				// variants without customization get an empty list without any download.
				_itemsLoadTaskInitialized = true;
				MaterialCustomizations = Array.Empty<IAssetMaterialCustomizationViewModel>();
			}
		}

		private async Task LoadCustomizationDataAsync()
		{
			_itemsLoadTaskInitialized = true;
			try
			{
				if (_asset.Source != AssetSourceType.OfflineStore)
				{
					// Every variant of the asset is cached, not only the selected one.
					// Offline-store assets skip the download.
					await _dataProvider.DownloadAssetsToCacheAsync(_asset.Variants.Select(v => v.VariantId));
				}
				
				var variantId = _asset.Variants[_variantIndex].VariantId;
				// Material files are resolved relative to the cached definition's folder, as
				// assetDir/materials/<name>.
				var assetDir = Path.GetDirectoryName(_definitionProvider.GetPathToCachedAssetRendererDefinition(variantId, _asset.Source));
				var assetDefinition = _definitionProvider.GetAssetRendererDefinition(variantId, _asset.Source);
				if(assetDefinition == null)
				{
					MaterialCustomizations = Array.Empty<IAssetMaterialCustomizationViewModel>();
					return;
				}
				var variantData = assetDefinition.Variants[_variantIndex];
				var viewModels = new List<IAssetMaterialCustomizationViewModel>();

				(short, ExportedMaterial) GetMaterialFromIndex(int mi) => ((short)mi, _assetLoader.UnpackMaterial(_asset.AssetId, _asset.Source, GetMaterialPath(mi)));
				string GetMaterialPath(int index) => Path.Combine(assetDir, "materials", assetDefinition.Materials[index]);

				for (short i = 0; i < variantData.Meshes.Length; i++)
				{
					var mesh = variantData.Meshes[i];
					for (short j = 0; j < mesh.SubMeshes.Length; j++)
					{
						// A submesh is keyed by (mesh index, submesh index), which is the same key
						// used in the instances' SubmeshMaterials.
						var submeshKey = (i, j);
						var materialCustomization = mesh.SubMeshes[j].MaterialCustomization;
						if (materialCustomization is PartialAssetMaterialCustomization partial)
						{
							// Unpacking runs on the thread pool. Index numbers the editors from 1
							// in the order they are created.
							var exportedMaterial = await Task.Run(() => _assetLoader.UnpackMaterial(_asset.AssetId, _asset.Source, GetMaterialPath(mesh.SubMeshes[j].MaterialIndex)));
							viewModels.Add(new PartialAssetCustomizationViewModel(submeshKey, exportedMaterial, partial, GetMaterialCustomizationData<PlacedAssetPartialMaterial>(submeshKey))
							{
								Index = viewModels.Count + 1
							});
						}
						else if (materialCustomization is SelectiveAssetMaterialCustomization selective)
						{
							var materials = await Task.Run(() =>
							{
								// The submesh's own material comes first, followed by the
								// alternatives. For example, MaterialIndex 2 with alternatives [5,
								// 7] gives indices [2, 5, 7], each paired with its index as a
								// short.
								var materialIndices = new List<int>(selective.AlternativeMaterialIndices.Length + 1) { mesh.SubMeshes[j].MaterialIndex };
								materialIndices.AddRange(selective.AlternativeMaterialIndices);
								return materialIndices.Select(GetMaterialFromIndex).ToArray();
							});
							viewModels.Add(new SelectiveAssetCustomizationViewModel(submeshKey, materials.ToList(), GetMaterialCustomizationData<AlternativeMaterial>(submeshKey))
							{
								Index = viewModels.Count + 1
							});
						}
					}
				}

				foreach (var vm in viewModels)
				{
					// Handlers are attached before the list is published, so no edit made through
					// a published editor goes unhandled.
					vm.StateChanged += AssetCustomizationViewModel_StateChanged;
				}

				MaterialCustomizations = viewModels;
			}
			catch (Exception e)
			{
				// Any failure, including a failed download, is kept for display.
				// MaterialCustomizations then stays as it was before the load.
				LoadError = e;
			}
		}

		/// <summary>
		/// Returns one entry per instance, in _instances order. An entry is null when that instance
		/// has no customization for the key, or when the stored customization is of another type.
		/// </summary>
		private IEnumerable<T?> GetMaterialCustomizationData<T>((short, short) submeshKey) where T : struct
		{
			return _instances.Select(t =>
			{
				var customizations = t.Customizations.SubmeshMaterials;
				if (!customizations.TryGetValue(submeshKey, out var sampleMaterial))
					return (T?)null;
				if (sampleMaterial is T material)
					return material;
				return (T?)null;
			});
		}

		private void AssetCustomizationViewModel_StateChanged(object sender, EventArgs e)
		{
			// Editors still showing mixed values are left out, so each instance keeps its own
			// value for those submeshes. Editors that are not customized map to null, which means
			// the override is removed.
			var materials = MaterialCustomizations
				.Where(m => !m.IsMultiValue)
				.Select(m => m.IsCustomized ? m.GetData() : (m.SubmeshKey, (IMaterialCustomizationData) null))
				.ToDictionary(m => m.Value.Item1, t => t.Value.Item2);

			using (_assetsLayer.Scene.BeginBatchUpdate())
			{
				foreach (var instance in _instances)
				{
					// Each instance's overrides are copied, and the copy is compared key by key.
					// Only instances whose overrides actually change get a customize call.
					var materialCustomizations = instance.Customizations.SubmeshMaterials.ToDictionary();
					var materialsChanged = false;

					foreach (var (key, customization) in materials)
					{
						if (customization == null)
						{
							if (materialCustomizations.ContainsKey(key))
							{
								materialsChanged = true;
								materialCustomizations.Remove(key);
							}
						}
						else if (!materialCustomizations.TryGetValue(key, out var material) || !Equals(material, customization))
						{
							materialsChanged = true;
							materialCustomizations[key] = customization;
						}
					}

					if (materialsChanged)
					{
						// Every call runs inside the surrounding batch update, so the scene
						// receives all instance changes together when the using block ends.
						_assetsLayer.InteractiveAssetCustomize(instance, new PlacedAssetCustomizations(materialCustomizations));
					}
				}
			}
		}

		/// <summary>
		/// Copies the name, material data and texture data of an unpacked material into a scene
		/// Material.
		/// </summary>
		public static Material ConvertMaterial(ExportedMaterial exportedMaterial)
		{
			return new Material
			{
				Name = ((Eltador.Cad.Materials.Material)exportedMaterial).Name,
				MaterialData = exportedMaterial.Material,
				TextureData = exportedMaterial.Texture
			};
		}
	}
}
