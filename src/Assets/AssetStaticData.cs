using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eltador.EltadorSettings.Localization;
using Eltador.FileFormats;
using Eltador.FileSystem;
using Eltador.Localization;
using Eltador.Localization.Dto;
using GlmSharp;
using JetBrains.Annotations;
using Newtonsoft.Json;
using SkiaSharp;

namespace Eltador.ViewModels.Assets
{
	/// <summary>
	/// Provides static data for an asset, i.e. outline and thumbnail.
	/// </summary>
	/// <remarks>
	/// The data is lazily loaded in the first access. It is not loaded again if the source definition or file changes, so a new instance should be constructed after, e.g., a preview file change (see <see cref="AssetLoadingOperationManager"/> for an example).
	/// </remarks>
	public class AssetStaticData : IAssetStaticData
	{
		/// <summary>
		/// The file extension used for asset outline files.
		/// The last-write-time of files with this extension is interpreted as the version of the stored data.
		/// </summary>
		private static readonly string OutlineExtension = "json";

		/// <summary>
		/// The file extension used for asset thumbnail files.
		/// The last-write-time of files with this extension is interpreted as the version of the stored data.
		/// </summary>
		private static readonly string ThumbnailExtension = "jpg";

		/// <summary>
		/// These three are null for instances built from an AssetDefinition; the cache directory
		/// getters then throw and the file system provider is never used.
		/// </summary>
		private readonly string? _outlineCacheDirectory;
		private readonly string? _thumbnailCacheDirectory;
		private readonly IFileSystemProvider? _fileSystemProvider;
		/// <summary>
		/// Set by the AssetDefinition constructor only; GetName dereferences it, so calling GetName
		/// on a variant-id instance meets a null provider.
		/// </summary>
		private readonly ILanguagesProvider? _languagesProvider;

		private readonly Dictionary<Guid, Lazy<Task<SKBitmap?>>> _thumbnails = new Dictionary<Guid, Lazy<Task<SKBitmap?>>>();
		private readonly Dictionary<Guid, Lazy<Task<AssetOutline?>>> _outlines = new Dictionary<Guid, Lazy<Task<AssetOutline?>>>();
		private readonly Dictionary<Guid, LocalizedString> _names = new Dictionary<Guid, LocalizedString>();

		/// <summary>
		/// Initializes a new instance of <see cref="AssetStaticData"/>.
		/// </summary>
		/// <param name="assetDefinition">The asset definition to initialize the static data from.</param>
		public AssetStaticData(AssetDefinition assetDefinition, ILanguagesProvider languagesProvider)
		{
			var outline = assetDefinition.Outline;
			// Validation runs lazily on first access, so an invalid outline surfaces as an
			// exception from the Value getter rather than from this constructor.
			_outlines.Add(assetDefinition.Id, new Lazy<Task<AssetOutline?>>(() => Task.FromResult<AssetOutline?>(ValidateAssetOutline(assetDefinition.Id, outline))));

			var thumbnail = assetDefinition.PreviewImage;
			_thumbnails.Add(assetDefinition.Id, new Lazy<Task<SKBitmap?>>(() => Task.FromResult<SKBitmap?>(MakeImmutable(thumbnail))));

			// The name is stored under the active language at construction; GetName later looks it
			// up by the then-active language with the assembly default as fallback.
			_names[assetDefinition.Id] = LocalizedString.Create(languagesProvider.ActiveLanguage, assetDefinition.Name);
			_languagesProvider = languagesProvider;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="AssetStaticData"/>.
		/// </summary>
		/// <param name="variantId">The variant to load static data for.</param>
		/// <param name="fileSystemProvider">The file system provider to be used for accessing data files.</param>
		public AssetStaticData(Guid variantId, IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories) : this(applicationDirectories)
		{
			_fileSystemProvider = fileSystemProvider;

			// Lazy defers file access until the first GetOutlineAsync call, and the same task is
			// returned on every later call, including a faulted one.
			var outlineLazyTask = new Lazy<Task<AssetOutline?>>(() => LoadCachedOutlineAsync(variantId));
			_outlines.Add(variantId, outlineLazyTask);

			var thumbnailLazyTask = new Lazy<Task<SKBitmap?>>(() => LoadCachedThumbnailAsync(variantId));
			_thumbnails.Add(variantId, thumbnailLazyTask);
		}

		/// <summary>
		/// Both directories sit under the application cache root, for example
		/// Cache/Cosmos/Assets/Outlines and Cache/Cosmos/Assets/Thumbnails.
		/// </summary>
		private AssetStaticData(IApplicationDirectories applicationDirectories) =>
		(
			_outlineCacheDirectory,
			_thumbnailCacheDirectory
		) = (
			Path.Combine(applicationDirectories.Cache, "Cosmos", "Assets", "Outlines"),
			Path.Combine(applicationDirectories.Cache, "Cosmos", "Assets", "Thumbnails")
		);

		/// <summary>
		/// Gets the directory containing cached outlines.
		/// </summary>
		public string OutlineCacheDirectory => _outlineCacheDirectory ?? throw new InvalidOperationException("Cache directory unknown");

		/// <summary>
		/// Gets the directory containing cached thumbnails.
		/// </summary>
		public string ThumbnailCacheDirectory => _thumbnailCacheDirectory ?? throw new InvalidOperationException("Cache directory unknown");

		/// <inheritdoc/>
		public Task<AssetOutline?> GetOutlineAsync(Guid variantId) => _outlines.TryGetValue(variantId, out var value) ? value.Value : Task.FromResult<AssetOutline?>(null);

		/// <inheritdoc/>
		public Task<SKBitmap?> GetThumbnailAsync(Guid variantId) => _thumbnails.TryGetValue(variantId, out var value) ? value.Value : Task.FromResult<SKBitmap?>(null);

		/// <summary>
		/// An unknown variant id, or a name without a usable translation, yields the generic
		/// unknown-item text.
		/// </summary>
		public string GetName(Guid variantId) => _names.GetValueOrDefault(variantId)?.GetTranslation(_languagesProvider.ActiveLanguage, _languagesProvider.AssemblyDefaultLanguage) ?? Miscellaneous.Generic_UnknownItem_Name;

		/// <summary>
		/// Matches files named "{id}_*.json", so any suffix after the underscore is accepted and
		/// exactly one match is expected.
		/// </summary>
		private IEnumerable<string> GetCachedOutlines(Guid id) => _fileSystemProvider.EnumerateFiles(OutlineCacheDirectory, $"{id}_*.{OutlineExtension}");

		private IEnumerable<string> GetCachedThumbnails(Guid id) => _fileSystemProvider.EnumerateFiles(ThumbnailCacheDirectory, $"{id}_*.{ThumbnailExtension}");

		private async Task<AssetOutline?> LoadCachedOutlineAsync(Guid variantId)
		{
			var outlines = GetCachedOutlines(variantId).ToArray();
			// No cached file means no outline and returns null rather than throwing.
			if (outlines.Length == 0)
			{
				return null;
			}
			// More than one matching file is treated as cache corruption rather than choosing one
			// of them.
			if (outlines.Length > 1)
			{
				throw new CacheCorruptionException($"Multiple outline files exist for the asset {variantId}", variantId, outlines);
			}

			var jsonString = await _fileSystemProvider.ReadAllTextAsync(outlines[0]).ConfigureAwait(false);
			return ParseOutlineJson(variantId, jsonString);
		}

		private async Task<SKBitmap?> LoadCachedThumbnailAsync(Guid variantId)
		{
			var thumbnails = GetCachedThumbnails(variantId).ToArray();
			if (thumbnails.Length == 0)
			{
				return null;
			}
			if (thumbnails.Length > 1)
			{
				throw new CacheCorruptionException($"Multiple thumbnail files exist for the asset {variantId}", variantId, thumbnails);
			}

			var image = await _fileSystemProvider.ReadAllBytesAsync(thumbnails[0]);
			// SKBitmap.Decode returns null for undecodable bytes, which MakeImmutable then
			// dereferences.
			var thumbnail = SKBitmap.Decode(image);
			return MakeImmutable(thumbnail);
		}

		/// <summary>
		/// Reads the expected outline formats. First attempts a modern <see cref="AssetOutline"/> (GlmSharp), then falls
		/// back to the legacy web-services format (float arrays), then finally validates.
		/// </summary>
		private static AssetOutline ParseOutlineJson(Guid id, string jsonString)
		{
			AssetOutline ParseLegacyOutlineJson(string json)
			{
				var legacyOutline = JsonConvert.DeserializeObject<WebServicesAssetOutline>(json);
				return new AssetOutline
				{
					Points = legacyOutline.Points.Select(p => new vec3(p.X, p.Y, p.Z)).ToArray(),
					TriangleIndices = legacyOutline.Indices
				};
			}

			AssetOutline outline;
			try
			{
				// If the JSON does not deserialize into the modern shape, it is retried as the
				// legacy float-array format.
				outline = JsonConvert.DeserializeObject<AssetOutline>(jsonString);
			}
			catch (Exception e)
			{
				try
				{
					outline = ParseLegacyOutlineJson(jsonString);
				}
				catch (Exception ex)
				{
					// Both parse failures are kept, so the error shows why each format was
					// rejected.
					throw new AggregateException(e, ex);
				}
			}

			return ValidateAssetOutline(id, outline);
		}
		public static AssetOutline ValidateAssetOutline(Guid id, AssetOutline outline)
		{
			// Indices come in triples per triangle; for example, 7 indices leaves one incomplete
			// triangle and is rejected.
			if (outline.TriangleIndices.Length % 3 != 0)
			{
				throw new IndexOutOfRangeException($"Invalid asset outline data for {id}: incomplete triangle (indices length: {outline.TriangleIndices.Length}).");
			}

			for (int i = 0; i < outline.TriangleIndices.Length; i++)
			{
				var index = outline.TriangleIndices[i];
				// Each index must address an existing point; with 4 points the valid range is 0 to
				// 3.
				if (index < 0 || index >= outline.Points.Length)
				{
					throw new IndexOutOfRangeException($"Invalid asset outline data for {id} at triangleindex {i} (value: {index}).");
				}
			}

			return outline;
		}

		private static SKBitmap MakeImmutable(SKBitmap bitmap)
		{
			// Marks the bitmap as immutable before it is shared, so it is not modified after
			// return.
			bitmap.SetImmutable();
			return bitmap;
		}

		/// <summary>
		/// Represents a factory for loading <see cref="AssetStaticData"/> instances.
		/// </summary>
		public class Factories
		{
			/// <summary>
			/// Loads asset static data to the specifed variant.
			/// </summary>
			public required Func<Guid, AssetStaticData> FromVariantId { get; init; }

			/// <summary>
			/// Loads asset static from an <see cref="AssetDefinition"/>.
			/// </summary>
			public required Func<AssetDefinition, AssetStaticData> FromAssetDefinition { get; init; }
		}

		/// <summary>
		/// Represents the legacy format of asset outlines from web services.
		/// </summary>
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers), Serializable]
		private struct WebServicesAssetOutline
		{
			/// <summary>
			/// The points of the triangles forming the outline.
			/// </summary>
			public OutlinePoint[] Points { get; set; }

			/// <summary>
			/// Indices to access outline triangle points. A triangle between points with indices 0, 1 and 2 is represented by indices [0, 1, 2].
			/// </summary>
			public int[] Indices { get; set; }
		}

		/// <summary>
		/// Represents a single point of an outline in the legacy format from web services.
		/// </summary>
		[UsedImplicitly(ImplicitUseTargetFlags.WithMembers), Serializable]
		private struct OutlinePoint
		{
			/// <summary>
			/// The x coordinate of the point.
			/// </summary>
			public float X { get; set; }

			/// <summary>
			/// The y coordinate of the point.
			/// </summary>
			public float Y { get; set; }

			/// <summary>
			/// The z coordinate of the point.
			/// </summary>
			public float Z { get; set; }
		}
	}
}
