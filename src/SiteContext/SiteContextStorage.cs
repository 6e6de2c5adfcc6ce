/*
 * Builds the two embedded-data stores for site context, one for configuration and one for data.
 * Each wraps the matching store from the supplied ICadEmbeddedData as a SingletonCadEmbeddedData,
 * is keyed by its own fixed GUID and gets the same logger, so callers reach both records through
 * this one object.
 */
using System;
using Eltador.Cad.EmbeddedData;

namespace Eltador.ViewModels.SiteContext
{
    public sealed class SiteContextStorage : ISiteContextStorage
    {
        private static readonly Guid SiteContextConfigurationId = new Guid("A25CE501-1135-44A6-A64D-8F4916B4C9C8");
        private static readonly Guid SiteContextDataId = new Guid("6D0FABE1-3107-40E2-AC89-B7C104700341");
        
        public SingletonCadEmbeddedData<SiteContextConfiguration> SiteContextConfiguration { get; }
        public SingletonCadEmbeddedData<SiteContextData> SiteContextData { get; }
        
        public SiteContextStorage(ICadEmbeddedData cadEmbeddedData, ILogger logger)
        {
            SiteContextConfiguration = new SingletonCadEmbeddedData<SiteContextConfiguration>(cadEmbeddedData.SiteContextConfiguration, SiteContextConfigurationId, logger);
            SiteContextData = new SingletonCadEmbeddedData<SiteContextData>(cadEmbeddedData.SiteContextData, SiteContextDataId, logger);
        }
    }
}
