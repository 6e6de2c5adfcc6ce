/*
 * Builds EmbeddedSettingsProvider instances per CAD document for the VisualSettingPresets store,
 * passing along the serializer, logger and account manager. CreateForDocument goes through the
 * base class's GetOrCreateProvider. The CreateProvider override is where new providers get built.
 */
using Eltador.Accounts.Services;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;

namespace Eltador.EltadorSettings;

public class EmbeddedSettingsProviderFactory : EmbeddedDataProviderFactoryBase<SettingsData>, IEmbeddedSettingsProviderFactory
{
    private readonly EmbeddedSettingSerializer _serializer;
    private readonly IChaosAccountManager _accountManager;

    public EmbeddedSettingsProviderFactory(
        ICadEmbeddedData cadEmbeddedData,
        EmbeddedSettingSerializer serializer,
        ILogger logger,
        IChaosAccountManager accountManager) : base(cadEmbeddedData.VisualSettingPresets, logger)
    {
        _serializer = serializer;
        _accountManager = accountManager;
    }

    public IEmbeddedSettingsProvider CreateForDocument(ICadDocument document)
    {
        // The cast relies on the provider coming from CreateProvider below, which builds only
        // EmbeddedSettingsProvider, a type that implements IEmbeddedSettingsProvider.
        return (IEmbeddedSettingsProvider)GetOrCreateProvider(document);
    }

    protected override EmbeddedDataProviderBase<SettingsData> CreateProvider(ICadDocument document)
    {
        return new EmbeddedSettingsProvider(document, _serializer, Logger, EmbeddedDataObjects, _accountManager);
    }
}
