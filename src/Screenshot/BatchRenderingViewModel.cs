using JetBrains.Annotations;
using System.Threading;
using Eltador.Cad;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.Screenshot;

/// <summary>
/// The view model that allows for editing the capture settings.
/// </summary>
public class BatchRenderingViewModel : ObservableObject
{
    private readonly ISettingsDataProvider _settingsDataProvider;
    /// <summary>
    /// Serializes the set-and-save pair so concurrent writes do not interleave with
    /// SaveGeneralSettings.
    /// </summary>
    private readonly Lock _settingsSync = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="BatchRenderingViewModel"/> class.
    /// </summary>
    public BatchRenderingViewModel(ISettingsDataProvider settingsDataProvider, ICadEnvironment cadEnvironment)
    {
        _settingsDataProvider = settingsDataProvider;
        IsViewGeometryExportConfigurable = cadEnvironment.IsPerViewGeometrySupported();

        // The weak handler unsubscribes itself through the lambda once this view model has been
        // collected.
        _settingsDataProvider.CurrentSettingsData.SettingChanged += WeakEventHandler.Build<SettingChangedEventArgs>(
            OnSettingChanged, this, h => _settingsDataProvider.CurrentSettingsData.SettingChanged -= h);
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        if(e.SettingType == typeof(Setting.ExportViewGeometryWithinSameProject))
        {
            RaisePropertyChanged(nameof(ExportViewGeometryWithinSameProject));
        }
    }

    private void UpdateGeometrySettings<[MeansImplicitUse] TSetting, TValue>(TValue value)
        where TSetting : ISingleValueObject<TValue>, new()
    {
        // An unchanged value returns early, so setting the same value never triggers a save.
        if(value.Equals(_settingsDataProvider.CurrentSettingsData.GetValue<TSetting, TValue>()))
        {
            return;
        }

        // The equality check above runs outside the lock, so two callers may both get past it and
        // each save.
        using var _ = _settingsSync.EnterScope();
        _settingsDataProvider.CurrentSettingsData.SetValue<TSetting, TValue>(value);
        _settingsDataProvider.SaveGeneralSettings();
    }

    /// <summary>
    /// Gets a value indicating whether <see cref="ExportViewGeometryWithinSameProject"/> can be changed.
    /// </summary>
    public bool IsViewGeometryExportConfigurable { get; }

    /// <summary>
    /// Reads go straight to the settings store; change notification comes from OnSettingChanged,
    /// including changes made elsewhere.
    /// </summary>
    public bool ExportViewGeometryWithinSameProject
    {
        get => _settingsDataProvider.CurrentSettingsData.GetValue<Setting.ExportViewGeometryWithinSameProject, bool>();
        set => UpdateGeometrySettings<Setting.ExportViewGeometryWithinSameProject, bool>(value);
    }

    /// <summary>
    /// Gets or sets the type of the batch rendering.
    /// </summary>
    public BatchRenderingType BatchRenderingType { get; set; }
}
