using System.Linq;
using System;
using System.ComponentModel;
using Eltador.Cad.Assets;
using Eltador.Localization;
using Eltador.Localization.Dto;
using JetBrains.Annotations;
using Autofac;
using Eltador.FileFormats;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.AssetsModernApi;
using GlmSharp;

namespace Eltador.ViewModels.Assets
{
	/// <summary>
	/// Represents a model view for an asset.
	/// </summary>
	public class AssetViewModel : ObservableObject
	{
		private VariantViewModel[] _variants;
		
		/// <summary>
		/// Gets the id of the asset.
		/// </summary>
		public Guid AssetId { get; init; }

		/// <summary>
		/// Gets the source of the asset.
		/// </summary>
		public AssetSourceType Source { get; init; }

		/// <summary>
		/// Gets the static data of the view model.
		/// </summary>
		public IAssetStaticData StaticData { get; init; }

		/// <summary>
		/// Gets the URI of the icon used to mark the content provider in the user interface.
		/// </summary>
		public Uri? ContentProviderIcon { get; init; }

		/// <summary>
		/// Gets the variant that counts as the default or representative one for this asset.
		/// </summary>
		/// <remarks>
		/// Currently, the variants of an asset are sorted such that this property returns the first in the list.
		/// </remarks>
		/// <seealso cref="Variants"/>
		public VariantViewModel? DefaultVariant => Variants.FirstOrDefault();

		/// <summary>
		/// Recomputed on every read; the change notification is raised by VariantIsSelectedChanged.
		/// </summary>
		public bool IsVariantSelectedForMultiPlacement => Variants.Any(v => v.IsSelected);

		/// <summary>
		/// Gets the variants that belong to the same asset, including the default one.
		/// </summary>
		public VariantViewModel[] Variants
		{
			get => _variants;
			init
			{
				_variants = value;
				foreach (var variantViewModel in _variants)
				{
					// A weak handler keeps this view model from being held alive by the variants,
					// and it listens to IsSelected changes only.
					PropertyChangedWeakEventManager.AddHandler(variantViewModel, VariantIsSelectedChanged, this, nameof(VariantViewModel.IsSelected));
				}
			}
		}

		/// <summary>
		/// Any variant's IsSelected change may flip the aggregate, so it is re-announced without
		/// checking the old value.
		/// </summary>
		private void VariantIsSelectedChanged(object sender, PropertyChangedEventArgs e)
		{
			RaisePropertyChanged(nameof(IsVariantSelectedForMultiPlacement));
		}

		/// <summary>
		/// Gets a value indicating whether the asset is available to the public. In the future, the user may have access to non-public assets. This flag is false for assets that are available only to a restricted number of users.
		/// </summary>
		public bool IsPublic { get; init; } = true;
	}
}
