/*
 * Resolves placement data (display name, outline geometry, parametric options) for asset entities
 * in the renderer scene. GetAssetDefinitionAsync turns an instance id into an AssetModelKey and
 * runs either the online query path or the legacy loading path, waiting at most one second. If
 * that load fails or times out, it builds a fallback outline from the asset's glTF bounding box
 * instead. If both fail, the error is cached per key. When a slow primary load later finishes, the
 * cached failure is cleared and AssetDefinitionLateLoaded is raised.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.AssetDeployment2.Dto.Assets;
using Eltador.AssetDeployment2.Dto.Variants;
using Eltador.AssetEditing.Gltf;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.Cad.ExportedWorld;
using Eltador.FileSystem;
using Eltador.Network;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Assets;
using Eltador.WorldExport;
using Eltador.WorldTransfer;
using GlmSharp;
using AssetSourceType = Eltador.Cad.Assets.AssetSourceType;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class AssetPlacementDefinitionProvider : IAssetPlacementDefinitionProvider
{
	private readonly IRendererWorldState _rendererWorldState;

	private readonly IModifiableWorldTree _world;

	private readonly IRendererAssetWorldState _rendererAssetWorldState;

	private readonly IAssetQueryExecutor _assetQueryExecutor;

	private readonly AssetLoadingOperationManager _assetLoadingOperationManager;

	private readonly IAssetFileProvider _localAssetFileProvider;

	private readonly IHttpProvider _httpProvider;

	private readonly IFileSystemProvider _fileSystemProvider;

	private readonly IAssetLibrarySourceState _assetLibrarySourceState;

	private readonly IAssetRendererDataProvider _assetRendererDataProvider;

	private readonly ILogger _logger;

	/// <summary>
	/// Holds combined primary-plus-fallback failures. Each load checks it first and rethrows, so a
	/// failing key is not retried until a late load succeeds and removes the entry.
	/// </summary>
	private readonly ConcurrentDictionary<AssetModelKey, Exception> _loadFailures = new ConcurrentDictionary<AssetModelKey, Exception>(AssetModelKey.UncustomizedEqualityComparer);

	/// <summary>
	/// Caches the display name and parent asset id per variant. The key is always stored without
	/// customizations.
	/// </summary>
	private readonly ConcurrentDictionary<AssetModelKey, AssetModelInfo> _assetModelInfo = new ConcurrentDictionary<AssetModelKey, AssetModelInfo>(AssetModelKey.UncustomizedEqualityComparer);

	/// <summary>
	/// Applied separately to the primary wait and to fallback generation, so one call can take
	/// roughly twice this long before failing.
	/// </summary>
	private static readonly TimeSpan AssetMetadataLoadTimeout = TimeSpan.FromMilliseconds(1000.0);

	public event EventHandler<AssetPlacementDefinitionEventArgs>? AssetDefinitionLateLoaded;

	public AssetPlacementDefinitionProvider(IRendererWorldState rendererWorldState, IModifiableWorldTree world, IRendererAssetWorldState rendererAssetWorldState, IAssetQueryExecutor assetQueryExecutor, AssetLoadingOperationManager assetLoadingOperationManager, IAssetComponentResolver assetComponentResolver, IHttpProvider httpProvider, IFileSystemProvider fileSystemProvider, IAssetLibrarySourceState assetLibrarySourceState, IAssetRendererDataProvider assetRendererDataProvider, ILogger logger)
	{
		_rendererWorldState = rendererWorldState;
		_world = world;
		_rendererAssetWorldState = rendererAssetWorldState;
		_assetQueryExecutor = assetQueryExecutor;
		_assetLoadingOperationManager = assetLoadingOperationManager;
		// Resolved once here and used only when a bounding box is read from local or legacy asset
		// files.
		_localAssetFileProvider = assetComponentResolver.ResolveAssetFileProvider(AssetSourceType.Local);
		_httpProvider = httpProvider;
		_fileSystemProvider = fileSystemProvider;
		_assetLibrarySourceState = assetLibrarySourceState;
		_assetRendererDataProvider = assetRendererDataProvider;
		_logger = logger;
	}

	public async Task<AssetPlacementDefinition> GetAssetDefinitionAsync(RendererInstanceId instanceId, CancellationToken cancellationToken = default(CancellationToken))
	{
		AssetModelKey key = GetAssetKey(instanceId);
		if (_loadFailures.TryGetValue(key, out var failure))
		{
			throw failure;
		}
		using CancellationTokenSource timeoutCts = new CancellationTokenSource(AssetMetadataLoadTimeout);
		using CancellationTokenSource timeoutOrCancelCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
		// Declared outside the try so the catch block can check whether the load finished late and
		// attach a continuation to it.
		Task<AssetPlacementDefinition> definitionTask = null;
		try
		{
			// The load itself receives only the caller's token. The timeout cancels just the
			// WaitAsync, so the load keeps running in the background and can still complete later.
			definitionTask = ((key.Source == AssetSourceType.Online && !_assetLibrarySourceState.UseLegacyOfflineAssets) ? GetPlacementDefinitionAsync(key, cancellationToken) : GetLegacyPlacementDefinitionAsync(key, cancellationToken));
			return await definitionTask.WaitAsync(timeoutOrCancelCts.Token).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex)
		{
			if (!(ex is OperationCanceledException))
			{
				_logger.LogException(ex, $"Failed to load asset metadata from {key.Source}");
			}
			else
			{
				// Caller cancellation skips the fallback and propagates. A timeout logs a warning
				// and falls through to the fallback. Any other cancellation falls through without
				// logging.
				if (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				if (timeoutCts.IsCancellationRequested)
				{
					_logger.LogWarning($"Timeout when accessing asset metadata from {key.Source}");
				}
			}
			// WhenAny with a single task completes when that task finishes, whether it succeeded
			// or failed. Awaiting it never throws, and the outcome is read further down.
			Task<AssetPlacementDefinition> task = await Task.WhenAny(GenerateFallbackDefinitionAsync(key.VariantId, key.Source, cancellationToken)).ConfigureAwait(continueOnCapturedContext: false);
			// If the primary load finished while the fallback ran, its real data is preferred over
			// the bounding box.
			if (definitionTask?.Status == TaskStatus.RanToCompletion)
			{
				return definitionTask.GetAwaiter().GetResult();
			}
			try
			{
				// Fallback errors are wrapped together with the primary error, except cancellation
				// requested by the caller, which propagates unchanged.
				return task.GetAwaiter().GetResult();
			}
			catch (Exception innerException) when (!(innerException is OperationCanceledException && cancellationToken.IsCancellationRequested))
			{
				AggregateException fallbackException = new AggregateException("Could not load asset placement data, nor generate fallback data.", new Exception[2] { ex, innerException });
				// From now on, calls for this key throw immediately until
				// OnAssetDefinitionDelayedLoad removes the entry.
				_loadFailures[key] = fallbackException;
				throw fallbackException;
			}
			finally
			{
				// Runs whether the fallback was returned or failed. When the abandoned primary
				// load completes successfully, listeners get the real definition.
				definitionTask?.ContinueWith(delegate(Task<AssetPlacementDefinition> t)
				{
					OnAssetDefinitionDelayedLoad(instanceId, t.Result);
				}, TaskContinuationOptions.OnlyOnRanToCompletion);
			}
		}
	}

	private async Task<AssetPlacementDefinition> GetLegacyPlacementDefinitionAsync(AssetModelKey key, CancellationToken cancellationToken)
	{
		AssetDefinition assetDefinition = await _assetLoadingOperationManager.LoadAssetDefinitionAsync<AssetLibraryPanelViewModel>(key.VariantId, -1, key.Source, OperationSchedule.Immediately, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// The legacy path has no separate parent asset, so the variant id fills both id positions.
		return new AssetPlacementDefinition(key.Source, key.VariantId, key.VariantId, assetDefinition.Name, assetDefinition.Outline, key.ParametricOptions);
	}

	private async Task<AssetPlacementDefinition> GetPlacementDefinitionAsync(AssetModelKey key, CancellationToken cancellationToken)
	{
		AssetStaticData assetStaticData = new AssetStaticData(key.VariantId, _fileSystemProvider);
		// Customizations are dropped so every customized instance of a variant shares one cached
		// name and parent id.
		AssetModelKey cacheKey = new AssetModelKey(key.VariantId, key.Source, null);
		AssetModelInfo modelInfo;
		// The asset is queried on a cache miss, or when the locally held static data has no
		// outline yet. Afterwards the static data is rebuilt from the query response so the
		// outline can be fetched over HTTP.
		if (!_assetModelInfo.TryGetValue(cacheKey, out modelInfo) || await assetStaticData.GetOutlineAsync(key.VariantId).ConfigureAwait(continueOnCapturedContext: false) == null)
		{
			PagedQueryResult<FilterAssetRequest, QueryAssetResponse, AssetResponse> assetsResult = await _assetQueryExecutor.QueryAsync(null, null, null, new Guid[1] { key.VariantId }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			AssetResponse assetResponse = await assetsResult.GetDataAsync(0, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			// First throws if the response has no variant with this id. That exception reaches
			// GetAssetDefinitionAsync and triggers the fallback.
			modelInfo = new AssetModelInfo(_assetQueryExecutor.GetDisplayString(assetResponse.Variants.First((VariantResponse v) => v.Guid == key.VariantId).Name), assetResponse.Guid);
			_assetModelInfo[cacheKey] = modelInfo;
			assetStaticData = new AssetStaticData(assetResponse, _httpProvider, _fileSystemProvider);
		}
		AssetSourceType source = key.Source;
		Guid parentAssetId = modelInfo.ParentAssetId;
		Guid variantId = key.VariantId;
		string name = modelInfo.Name;
		FileFormats.AssetOutline outline = await assetStaticData.GetOutlineAsync(key.VariantId).ConfigureAwait(continueOnCapturedContext: false);
		return new AssetPlacementDefinition(source, parentAssetId, variantId, name, outline, key.ParametricOptions);
	}

	public bool IsPlaceholderGeometryUnavailable(RendererInstanceId entityId)
	{
		// Placeholders never report missing geometry. Other entities do so only while a failure is
		// cached for their key.
		if (entityId.Type == SceneEntityType.AssetPlaceholder)
		{
			return false;
		}
		return _loadFailures.ContainsKey(GetAssetKey(entityId));
	}

	private AssetModelKey GetAssetKey(RendererInstanceId instanceId)
	{
		// For a model that was already sent to the renderer, its customizations are kept.
		// Otherwise the key is taken from the exported world entry, without customizations.
		if (instanceId.Type == SceneEntityType.AssetModel)
		{
			(SentModelInstance, dmat4) tuple;
			if (_rendererAssetWorldState.TryGetAssetInstance(instanceId, out tuple))
			{
				SentAssetModel sentAssetModel = (SentAssetModel)tuple.Item1.Model;
				return new AssetModelKey(sentAssetModel.VariantId, sentAssetModel.Source, sentAssetModel.Customizations);
			}
			EntityPath entityPath = _rendererWorldState.RendererIdPathLookup[instanceId];
			ExportedAsset exportedAsset = (ExportedAsset)_world.GetInstance(entityPath.InstanceId).Definition.Content;
			return new AssetModelKey(exportedAsset.Id, exportedAsset.Source, null);
		}
		// Any type other than AssetModel is treated as a placeholder and looked up by its model
		// id.
		return _rendererAssetWorldState.GetAssetKeyForPlaceholder(instanceId.ModelId);
	}

	private void OnAssetDefinitionDelayedLoad(RendererInstanceId sourceEntity, AssetPlacementDefinition placementDefinition)
	{
		// The key is rebuilt without customizations. It relies on the dictionary's uncustomized
		// comparer to match the key that was stored when the failure was recorded.
		_loadFailures.TryRemove(new AssetModelKey(placementDefinition.VariantId, placementDefinition.Source, null), out var _);
		this.AssetDefinitionLateLoaded?.Invoke(this, new AssetPlacementDefinitionEventArgs
		{
			SourceEntity = sourceEntity,
			Definition = placementDefinition
		});
	}

	private async Task<FileFormats.AssetOutline> GenerateAssetBoundingBoxAsync(Guid variantId, AssetSourceType source, CancellationToken cancellationToken)
	{
		// Local sources, or legacy mode, read the local asset file. Online sources read the glTF
		// model cached by the renderer data provider.
		string path = ((source == AssetSourceType.Local || _assetLibrarySourceState.UseLegacyOfflineAssets) ? (await _localAssetFileProvider.GetFilePathAsync(variantId).ConfigureAwait(continueOnCapturedContext: false)) : _assetRendererDataProvider.GetPathToCachedAssetGltfModel(new AssetModelKey(variantId, source, null)));
		byte[] buffer = await _fileSystemProvider.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		using MemoryStream stream = new MemoryStream(buffer);
		// Parsing runs on the thread pool. WaitAsync only stops waiting on cancellation; it does
		// not stop the parse.
		AssetEditing.Gltf.GltfGeometry asset = await Task.Run(() => GltfGeometryParser.GetBoundingBoxGeometry(stream)).WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		return new FileFormats.AssetOutline
		{
			Points = asset.Points,
			TriangleIndices = asset.TriangleIndices
		};
	}

	private async Task<AssetPlacementDefinition> GenerateFallbackDefinitionAsync(Guid variantId, AssetSourceType source, CancellationToken cancellationToken)
	{
		using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// This gives the fallback its own one-second budget, still linked to the caller's token.
		cts.CancelAfter(AssetMetadataLoadTimeout);
		try
		{
			FileFormats.AssetOutline outlineResult = await GenerateAssetBoundingBoxAsync(variantId, source, cts.Token).ConfigureAwait(continueOnCapturedContext: false);
			return new AssetPlacementDefinition(source, variantId, variantId, null, outlineResult, null);
		}
		catch (OperationCanceledException ex) when (cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException("Timeout when generating fallback bounding box outline.", ex);
		}
	}

	/// <summary>
	/// The cached per-variant values that GetPlacementDefinitionAsync needs in order to skip the
	/// asset query.
	/// </summary>
	private sealed record AssetModelInfo(string Name, Guid ParentAssetId);
}
