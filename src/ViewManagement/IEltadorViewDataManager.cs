/*
 * Stores per-view data for CAD views: a favorite flag, linked settings, a light preset and a sun
 * position, saved and removed per document by view name. Edits are bracketed by a disposable
 * editing operation, with a flag telling whether one is in progress and an event for data changes.
 * Lookups come either in Try form, returning a bool with an out value, or as direct getters.
 */
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.ViewModels.EltadorViews;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ViewSunPosition = Eltador.ViewModels.EltadorViews.ViewSunPosition;

namespace Eltador.ViewModels.ViewManagement
{
    /// <summary>
    /// Outcome of checking stored view data; besides plain Invalid, two members single out the
    /// favorite state or the visual settings.
    /// </summary>
    public enum EltadorViewDataValidationStates
    {
        Valid,
        Invalid,
        InvalidFavoriteState,
        InvalidVisualSettings
    }

    public interface IEltadorViewDataManager : INotifyPropertyChanged
    {
        event EventHandler<EventArgs> EltadorViewsDataChanged;

        /// <summary>
        /// Returns a disposable tied to an editing operation, tracked by
        /// IsEditingOperationInProgress.
        /// </summary>
        IDisposable BeginEditingOperation();

        bool IsEditingOperationInProgress { get; }

        Task SaveViewDataAsync(ICadDocument document, string viewName, PresetSettingsSource settings, LightPresetReference lightPreset, bool isFavorite, ViewSunPosition sunPosition);
        Task RemoveViewDataAsync(ICadDocument document, string viewName);

        /// <summary>
        /// Returns an array pairing each ViewProperty with its set result.
        /// </summary>
        Task<(ViewProperty property, ViewPropertySetResult result)[]> SetViewPropertiesAsync(ICadView view, ViewProperties viewProperties);

        bool IsFavoriteView(ICadView view);
        bool IsLinkedToSettings(ICadView view);
        bool HasExplicitSunPosition(ICadView view);
        bool TryGetLinkedSettings(ICadView view, out SettingsData settings);
        bool TryGetLinkedSettingsName(ICadView view, out string settingsName);
        bool TryGetLinkedLightPreset(ICadView view, out LightPresetReference lightData);
        bool TryGetLinkedSettingsPresetSource(ICadView view, out PresetSettingsSource linkedPresetSettingsSource);
        PresetReference? GetLinkedPreset(ICadView view);
        LightPresetReference GetLinkedLightPreset(ICadView view);
        bool TryGetSunPosition(ICadView view, out ViewSunPosition sunPosition);
    }
}
