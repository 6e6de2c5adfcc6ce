/*
 * Stores settings presets as data embedded in a CAD document, through the base provider, and keeps
 * one reserved entry that holds the active preset id. When an account id is available, that entry
 * is written under a per-account scope; otherwise it goes under the empty scope. Reads try the
 * account scope first and then the unscoped copy. The reserved entry is hidden from AllMetadata,
 * so listings and the last-preset check in DeleteAsync see only real presets.
 */
using Eltador.Accounts.Services;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;


namespace Eltador.EltadorSettings;

public class EmbeddedSettingsProvider : EmbeddedDataProviderBase<SettingsData>, IEmbeddedSettingsProvider
{
    private readonly IChaosAccountManager _accountManager;

    public EmbeddedSettingsProvider(
        ICadDocument document,
        EmbeddedSettingSerializer serializer,
        ILogger logger,
        ICadEmbeddedDataObjects strategy,
        IChaosAccountManager accountManager) : base(document, serializer, logger, strategy)
    {
        _accountManager = accountManager;
    }

    /// <summary>
    /// Registers the private setting type with SettingsSerializer the first time this class is
    /// used, before any active-preset entry is serialized or deserialized.
    /// </summary>
    static EmbeddedSettingsProvider()
    {
        SettingsSerializer.RegisterSettingType(typeof(ActivePresetSetting));
    }

    public bool TryGetSettingsData(Guid guid, out SettingsData settingsData)
    {
        return TryGetSettingsData(guid, out settingsData, string.Empty);
    }

    /// <summary>
    /// Try to find a setting with a given GUID within a user scope.
    /// </summary>
    private bool TryGetSettingsData(Guid guid, out SettingsData settingsData, string scope)
    {
        if (TryGetPayload(guid, out var embeddedSetting, scope))
        {
            settingsData = embeddedSetting.Payload;
            return true;
        }
        // On a miss, settingsData is null, so callers must check the return value first.
        settingsData = null;
        return false;
    }

    public Task SetActivePresetIdAsync(Guid value)
    {
        var settings = new SettingsData();
        settings.Set(new ActivePresetSetting { Value = value });

        string scope = TryGetUserScope(out var userScope) ? userScope : string.Empty;

        return SetAsync(ActivePresetStorageId, new EmbeddedData<SettingsData>("ActivePresetId", settings), scope);
    }
    
    private static readonly Guid ActivePresetStorageId = Guid.Parse("{D8E4B713-533B-421B-8B11-A961385E4B37}");

    /// <summary>
    /// Example: if there is an account and its scoped entry holds a value, that value wins. If
    /// there is no account, no scoped entry, or no value in it, the unscoped entry is tried. If
    /// that also fails, Guid.Empty (the default) is returned.
    /// </summary>
    public Guid ActivePresetId => TryGetUserScope(out var scope) && TryGetSettingsData(ActivePresetStorageId, out var settingsData, scope) && settingsData.TryGetValue<ActivePresetSetting>(out var setting) ? setting.Value :
        TryGetSettingsData(ActivePresetStorageId, out settingsData) && settingsData.TryGetValue<ActivePresetSetting>(out setting) ? setting.Value : default;

    public override IReadOnlyCollection<EmbeddedMetadata> AllMetadata => base.AllMetadata.Where(m => m.Id != ActivePresetStorageId).ToArray();

    public override Task DeleteAsync(Guid id)
    {
        // Counts only visible presets, because AllMetadata leaves out the active-preset entry.
        // When exactly one remains, this throws whatever id is passed.
        if (AllMetadata.Count == 1)
        {
            throw new InvalidOperationException("Cannot delete the last preset");
        }

        return base.DeleteAsync(id);
    }

    public string PresetName(Guid id)
    {
        // An unknown id throws KeyNotFoundException instead of returning null.
        if (!TryGetPayload(id, out var embeddedSetting))
        {
            throw new KeyNotFoundException();
        }

        return embeddedSetting.Name;
    }

    [UserData]
    private class ActivePresetSetting() : SingleValueObject<Guid>(Guid.Empty);

    private bool TryGetUserScope(out string scope)
    {
        // A missing account or an empty id produces no scope, which leaves callers on the shared
        // unscoped entry.
        var id = _accountManager.Account?.Id;
        if (string.IsNullOrEmpty(id))
        {
            scope = null;
            return false;
        }

        // Example: account id "42" gives scope "EltadorAccountId_42".
        scope = $"EltadorAccountId_{id}";
        return true;
    }
}
