/*
 * Keeps a snapshot of the ReplaceRpc setting, taken at construction and again each time a full
 * renderer update starts; partial updates leave it unchanged. The exposed value therefore reflects
 * the setting at the last full update rather than the live setting.
 */
namespace Eltador.ViewModels.GeneralSettings;

using EltadorSettings;
using EltadorSettings.Setting;
using SceneModel;

public sealed class ReplaceRpcSettingObserver : ObservableObject
{
	private readonly ISettingsDataProvider _settingsProvider;
	private bool _wasReplaceRpcsActiveOnLastExport;

	public bool WasReplaceRpcsActiveOnLastExport
	{
		get => _wasReplaceRpcsActiveOnLastExport;
		private set => SetProperty(ref _wasReplaceRpcsActiveOnLastExport, value);
	}

	public ReplaceRpcSettingObserver(ISettingsDataProvider settingsProvider)
	{
		_settingsProvider = settingsProvider;
		Scene.RendererUpdateStarting += (s, e) =>
		{
			if (e.IsFullUpdate)
			{
				RecordRpcState();
			}
		};
		RecordRpcState();
	}

	private void RecordRpcState()
	{
		WasReplaceRpcsActiveOnLastExport = _settingsProvider.CurrentSettingsData.GetValue<ReplaceRpc, bool>();
	}
}
