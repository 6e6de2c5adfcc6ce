using System;
using static Content.V1Beta2.Representation.Types;
using Eltador.Cad.Assets;
using Eltador.SceneModel;

namespace Eltador.ViewModels.Assets
{
	/// <summary>
	/// An exception that occurred while loading the package of an asset.
	/// </summary>
	public class AssetPackageException : SceneModelException
	{
		/// <summary>
		/// The id of the asset whose package could not be loaded.
		/// </summary>
		public Guid AssetId { get; }

		/// <summary>
		/// The source of the asset.
		/// </summary>
		/// <remarks>
		/// When files for an asset are loaded from different sources, which may happen when switching between package source types, package loading exceptions should be thrown only for the current source type. This ensures that error messages are only logged and reported if they are actually relevant.
		/// </remarks>
		public AssetSourceType AssetSource { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="AssetPackageException"/> class.
		/// </summary>
		/// <param name="assetId">See <see cref="AssetId"/></param>
		/// <param name="source">See <see cref="AssetSource"/></param>
		/// <param name="message">The exception message.</param>
		/// <param name="innerException">The exception that led to this exception, if any.</param>
		public AssetPackageException(Guid assetId, AssetSourceType source, string message, Exception? innerException = null) : base(message, innerException)
		{
			// Both values are only set here, so an instance keeps the id and source it was thrown
			// with.
			AssetId = assetId;
			AssetSource = source;
		}

		/// <inheritdoc/>
		public override object Subject => $"Asset package {AssetId}";

		/// <summary>
		/// True only for a Cosmos-sourced package whose inner exception is a gRPC Unavailable
		/// status; any other inner exception type or status code, or a null inner exception, yields
		/// false.
		/// </summary>
		public bool IsCosmosServiceUnavailableError => AssetSource == AssetSourceType.Cosmos && InnerException is Grpc.Core.RpcException { Status.StatusCode: Grpc.Core.StatusCode.Unavailable };
	}

	/// <summary>
	/// An exception that occurred while accessing an asset with a specific assetId, but no matching representation of the required target.
	/// </summary>
	public class MissingTargetAssetPackageException : AssetPackageException
	{
		/// <summary>
		/// The message embeds both the asset id and the requested target, and no inner exception is
		/// passed, so InnerException is always null here and IsCosmosServiceUnavailableError is
		/// always false.
		/// </summary>
		public MissingTargetAssetPackageException(Guid assetId, AssetSourceType source, Target target) : base(assetId, source, $"Asset package {assetId} does not contain any representation with Target {target}")
		{
		}
	}
}
