// Stand-in for the renderer's host program: its window caption (IEltadorWindowCaptionManager): the branded caption names the product, its version, the CAD host and the shown document; a custom caption from the settings replaces it when enabled.
using System.ComponentModel;
using Eltador.Cad;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Renderer;
using Eltador.ViewModels.Renderer;

namespace Eltador.Host;

public sealed class HostWindowCaptionManager : IEltadorWindowCaptionManager
{
    private readonly string _productName;
    private readonly IVersionReader _versionReader;
    private readonly ICadEnvironment _cadEnvironment;
    private readonly IRendererActiveDocumentObserver _documentObserver;
    private readonly Lazy<ISettingsDataProvider> _settingsDataProvider;
    private ObservableSettingsData? _observedSettings;

    public HostWindowCaptionManager(string productName, IVersionReader versionReader, ICadEnvironment cadEnvironment,
        IRendererActiveDocumentObserver documentObserver, Lazy<ISettingsDataProvider> settingsDataProvider)
    {
        _productName = productName;
        _versionReader = versionReader;
        _cadEnvironment = cadEnvironment;
        _documentObserver = documentObserver;
        _settingsDataProvider = settingsDataProvider;
        _documentObserver.PropertyChanged += OnDocumentObserverChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string BrandedCaption
    {
        get
        {
            var version = _versionReader.ReadProductVersion();
            var caption = $"{_productName} {version.ToString(version.Build >= 0 ? 3 : 2)} for {_cadEnvironment.HostBrandName}";
            var document = _documentObserver.Source;
            return document is null ? caption : $"{caption} - {document.Name}";
        }
    }

    public string Caption
    {
        get
        {
            var settings = ObserveSettings();
            if (settings is not null
                && settings.GetValue<CustomWindowCaptionEnabled, bool>()
                && settings.GetValue<CustomWindowCaption, string>() is { Length: > 0 } custom)
            {
                return custom;
            }

            return BrandedCaption;
        }
    }

    private ObservableSettingsData? ObserveSettings()
    {
        var current = _settingsDataProvider.Value.CurrentSettingsData;
        if (!ReferenceEquals(current, _observedSettings))
        {
            if (_observedSettings is not null)
            {
                _observedSettings.SettingChanged -= OnSettingChanged;
            }

            _observedSettings = current;
            if (current is not null)
            {
                current.SettingChanged += OnSettingChanged;
            }
        }

        return current;
    }

    private void OnSettingChanged(object? sender, SettingChangedEventArgs e)
    {
        if (e.SettingType == typeof(CustomWindowCaptionEnabled) || e.SettingType == typeof(CustomWindowCaption))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption)));
        }
    }

    private void OnDocumentObserverChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IRendererActiveDocumentObserver.Source))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BrandedCaption)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption)));
        }
    }
}
