using System;
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets
{
	/// <summary>
	/// Provides information about the source of something (currently, an asset).
	/// </summary>
	public class AssetSourceEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of <see cref="AssetSourceEventArgs"/>.
		/// </summary>
		/// <param name="assetSource">The source to report.</param>
		public AssetSourceEventArgs(AssetSourceType assetSource)
		{
			// Set only in the constructor, so handlers always see the source passed at raise time.
			AssetSource = assetSource;
		}

		/// <summary>
		/// The source of the event.
		/// </summary>
		public AssetSourceType AssetSource { get; }
	}
}
