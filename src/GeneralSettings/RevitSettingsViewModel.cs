/*
 * Exposes three project settings and the flag ReplaceRpcChanged. The flag is true when the
 * renderer is running and the ReplaceRpc value differs from the one used in the last export. It is
 * raised again on change notices from three sources: the renderer stopping, the observer's
 * last-export value and the ReplaceRpc setting itself.
 */
using System;

using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.RendererApi;

namespace Eltador.ViewModels.GeneralSettings;

public sealed class RevitSettingsViewModel : ObservableObject
{
    private readonly IEltadorInstance _eltador;
    private readonly ReplaceRpcSettingObserver _replaceRpcsObserver;
    public ICurrentSingleSetting<MaterialSelection> MaterialSelection { get; }
    public ICurrentSingleSetting<bool> ReplaceRpc { get; }
    public ICurrentSingleSetting<bool> DisplayRevitFilters { get; }

    public bool ReplaceRpcChanged => _eltador.IsRunning && _replaceRpcsObserver.WasReplaceRpcsActiveOnLastExport != ReplaceRpc.ActiveValue;

    public RevitSettingsViewModel(ISettingsDataProvider settingsDataProvider, IEltadorInstance eltador, ReplaceRpcSettingObserver replaceRpcsObserver)
    {
        _eltador = eltador;
        // Weak handlers let this view model be collected while the renderer instance and the
        // observer are still referenced.
        _eltador.AddStoppedWeakEventHandler(OnReplaceRpcStatusChanged, this);
        _replaceRpcsObserver = replaceRpcsObserver;
        PropertyChangedWeakEventManager.AddHandler(_replaceRpcsObserver, OnReplaceRpcStatusChanged, this, nameof(ReplaceRpcSettingObserver.WasReplaceRpcsActiveOnLastExport));

        var settings = settingsDataProvider.CurrentSettingsData;
        MaterialSelection = settings.CreateProperty<Setting.MaterialSelection, MaterialSelection>();
        ReplaceRpc = settings.CreateProperty<Setting.ReplaceRpc, bool>();
        ReplaceRpc.PropertyChanged += OnReplaceRpcStatusChanged;
        DisplayRevitFilters = settings.CreateProperty<Setting.DisplayRevitFilters, bool>();
    }

    private void OnReplaceRpcStatusChanged(object sender, EventArgs e)
    {
        RaisePropertyChanged(nameof(ReplaceRpcChanged));
    }
}
