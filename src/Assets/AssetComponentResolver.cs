using System;

using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets
{
    /// <summary>
    /// Resolves <see cref="IAssetDefinitionQueryProvider"/>, <see cref="IAssetDefinitionLoader"/>, <see cref="IAssetPackageLoader"/>
    /// and <see cref="IAssetFileProvider"/> in relation to the <see cref="AssetSourceType"/>.
    /// </summary>
    public class AssetComponentResolver : IAssetComponentResolver
    {
        private readonly Func<IAssetDefinitionQueryProvider> _assetDefinitionQueryProviderFactory;
        private readonly Func<IAssetDefinitionLoader> _assetDefinitionLoaderFactory;
        private readonly Func<IAssetPackageLoader> _assetPackageLoaderFactory;
        private readonly Func<IAssetFileProvider> _assetFileProviderFactory;

        /// <summary>
        /// Initializes an instance of the <see cref="AssetComponentResolver"/> class.
        /// </summary>
        /// <param name="assetDefinitionQueryProviderFactory">Factory providing the <see cref="IAssetDefinitionQueryProvider"/>.</param>
        /// <param name="assetDefinitionLoaderFactory">Factory providing the <see cref="IAssetDefinitionLoader"/>.</param>
        /// <param name="assetPackageLoaderFactory">Factory providing the <see cref="IAssetPackageLoader"/>.</param>
        /// <param name="assetFileProviderFactory">Factory providing the <see cref="IAssetFileProvider"/>.</param>
        public AssetComponentResolver(Func<IAssetDefinitionQueryProvider> assetDefinitionQueryProviderFactory, Func<IAssetDefinitionLoader> assetDefinitionLoaderFactory, Func<IAssetPackageLoader> assetPackageLoaderFactory, Func<IAssetFileProvider> assetFileProviderFactory)
        {
            _assetDefinitionQueryProviderFactory = assetDefinitionQueryProviderFactory;
            _assetDefinitionLoaderFactory = assetDefinitionLoaderFactory;
            _assetPackageLoaderFactory = assetPackageLoaderFactory;
            _assetFileProviderFactory = assetFileProviderFactory;
        }

        /// <summary>
        /// Rejects only the default (zero) value of AssetSourceType. Every other value goes on to
        /// the same local factories.
        /// </summary>
        private void CheckAssetSourceType(AssetSourceType sourceType)
        {
            // The message assumes the default value is not Local. The test only checks for the
            // default value.
            if (sourceType == default(Cad.Assets.AssetSourceType))
            {
                throw new NotImplementedException("IAssetComponentResolver.Resolve methods should only be called with AssetSourceType.Local!");
            }
        }

        /// <summary>
        /// Resolves the <see cref="IAssetDefinitionQueryProvider"/> for the specified <see cref="AssetSourceType"/>.
        /// </summary>
        /// <param name="sourceType">The <see cref="AssetSourceType"/> for which to resolve the component.</param>
        /// <returns>The resolved component.</returns>
        public IAssetDefinitionQueryProvider ResolveAssetDefinitionQueryProvider(Cad.Assets.AssetSourceType sourceType)
        {
            this.CheckAssetSourceType(sourceType);

            // Each Resolve call runs its factory again, so whether a new instance is returned
            // depends on the factory.
            return _assetDefinitionQueryProviderFactory();
        }

        /// <summary>
        /// Resolves the <see cref="IAssetDefinitionLoader"/> for the specified <see cref="AssetSourceType"/>.
        /// </summary>
        /// <param name="sourceType">The <see cref="AssetSourceType"/> for which to resolve the component.</param>
        /// <returns>The resolved component.</returns>
        public IAssetDefinitionLoader ResolveAssetDefinitionLoader(Cad.Assets.AssetSourceType sourceType)
        {
            this.CheckAssetSourceType(sourceType);

            return _assetDefinitionLoaderFactory();
        }

        /// <summary>
        /// Resolves the <see cref="IAssetPackageLoader"/> for the specified <see cref="AssetSourceType"/>.
        /// </summary>
        /// <param name="sourceType">The <see cref="AssetSourceType"/> for which to resolve the component.</param>
        /// <returns>The resolved component.</returns>
        public IAssetPackageLoader ResolveAssetPackageLoader(Cad.Assets.AssetSourceType sourceType)
        {
            this.CheckAssetSourceType(sourceType);

            return _assetPackageLoaderFactory();
        }

        /// <summary>
        /// Resolves the <see cref="IAssetFileProvider"/> for the specified <see cref="AssetSourceType"/>.
        /// </summary>
        /// <param name="sourceType">The <see cref="AssetSourceType"/> for which to resolve the component.</param>
        /// <returns>The resolved component.</returns>
        public IAssetFileProvider ResolveAssetFileProvider(Cad.Assets.AssetSourceType sourceType)
        {
            this.CheckAssetSourceType(sourceType);

            return _assetFileProviderFactory();
        }
    }
}
