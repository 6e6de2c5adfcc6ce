/*
 * Decides, from the rendering-style and paper-model filter settings, whether a scene element
 * passes the paper-model filter. It raises StateChanged whenever any of those settings changes
 * value. The constructor reads the four settings once, subscribes weakly to each setting's Value
 * change, and parses the stored instance list into a hash set. When the instance setting changes,
 * that set is rebuilt before StateChanged fires. PassesFilter combines instance membership and
 * category flags into an override test, then interprets it through the include or exclude filter
 * type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.PaperModel
{
    public class PaperModelFilterProvider : IPaperModelFilterProvider
    {
        public PaperModelMode Mode
        {
            get
            {
                // Filtering is active only in the PaperModel rendering style. Any other style, or
                // a filter type other than Include or Exclude, yields Disabled.
                return RenderingStyle switch
                {
                    BasicTypes.RenderingStyle.PaperModel when FilterType is PaperModelFilterType.Exclude => PaperModelMode.AllExceptOverrides,
                    BasicTypes.RenderingStyle.PaperModel when FilterType is PaperModelFilterType.Include => PaperModelMode.OnlyOverrides,
                    _ => PaperModelMode.Disabled
                };
            }
        }

        public PaperModelFilterType FilterType
        {
            get { return _paperModelFilterTypeSetting.Value.Value; }
        }

        public PaperModelFilterCategories FilterCategories
        {
            get { return _paperModelFilterCategoriesSetting.Value.Value; }
        }

        private BasicTypes.RenderingStyle RenderingStyle => _renderingStyleSetting.Value.Value;
        private readonly ISetting<Eltador.EltadorSettings.Setting.RenderingStyle> _renderingStyleSetting;
        private readonly ISetting<Eltador.EltadorSettings.Setting.PaperModelFilterType> _paperModelFilterTypeSetting;
        private readonly ISetting<Eltador.EltadorSettings.Setting.PaperModelFilterCategories> _paperModelFilterCategoriesSetting;
        private readonly ISetting<PaperModelFilterInstances> _paperModelFilterInstancesSetting;
        /// <summary>
        /// Parsed copy of the instance setting, kept so PassesFilter can do constant-time lookups;
        /// OnInstancesChanged refreshes it.
        /// </summary>
        private readonly HashSet<CadPersistentId> _paperModelFilterInstances = new();

        public PaperModelFilterProvider(ISettingsDataProvider settingsDataProvider)
        {
            var settingsData = settingsDataProvider.CurrentSettingsData;
            _renderingStyleSetting = settingsData.GetSetting<Eltador.EltadorSettings.Setting.RenderingStyle>();
            _paperModelFilterTypeSetting = settingsData.GetSetting<Eltador.EltadorSettings.Setting.PaperModelFilterType>();
            _paperModelFilterCategoriesSetting = settingsData.GetSetting<Eltador.EltadorSettings.Setting.PaperModelFilterCategories>();
            _paperModelFilterInstancesSetting = settingsData.GetSetting<PaperModelFilterInstances>();

            PropertyChangedWeakEventManager.AddHandler(_renderingStyleSetting, OnRenderingStyleChanged, this, nameof(ISetting<>.Value));
            PropertyChangedWeakEventManager.AddHandler(_paperModelFilterTypeSetting, OnFilterTypeChanged, this, nameof(ISetting<>.Value));
            PropertyChangedWeakEventManager.AddHandler(_paperModelFilterCategoriesSetting, OnFilterCategoriesChanged, this, nameof(ISetting<>.Value));
            PropertyChangedWeakEventManager.AddHandler(_paperModelFilterInstancesSetting, OnFilterInstancesChanged, this, nameof(ISetting<>.Value));

            // Fills the set for the first time, since no change event has fired yet.
            OnInstancesChanged();
        }

        public event EventHandler? StateChanged;

        public bool PassesFilter(CadPersistentId? persistentId, ImmutableArray<uint> categoryIds)
        {
            // While filtering is disabled, nothing passes.
            if (Mode is PaperModelMode.Disabled)
            {
                return false;
            }

            // An element counts as an override if its persistent id is in the instance list, or if
            // any enabled category flag maps to a category id the element carries. Example: if the
            // only enabled flag maps to id 7, categoryIds [3, 7] make the element an override.
            var isOverride = false;
            if (persistentId.HasValue)
            {
                isOverride |= _paperModelFilterInstances.Contains(persistentId.Value);
            }

            if (!categoryIds.IsEmpty)
            {
                foreach (var (categoryFilter, categoryId) in PaperModelConstants.FilterCategoryIds)
                {
                    isOverride |= (FilterCategories & categoryFilter) is not 0 && categoryIds.Contains(categoryId);
                }
            }

            // Mode has already excluded every filter type other than Include and Exclude. Include
            // lets only overrides pass, and the Exclude case below lets everything except
            // overrides pass.
            if (FilterType is PaperModelFilterType.Include)
            {
                return isOverride;
            }

            return !isOverride;
        }

        private void OnRenderingStyleChanged(object? sender, PropertyChangedEventArgs eventArgs)
        {
            RaiseStateChanged();
        }

        private void OnFilterTypeChanged(object? sender, PropertyChangedEventArgs eventArgs)
        {
            RaiseStateChanged();
        }

        private void OnFilterCategoriesChanged(object? sender, PropertyChangedEventArgs eventArgs)
        {
            RaiseStateChanged();
        }

        private void OnFilterInstancesChanged(object? sender, PropertyChangedEventArgs eventArgs)
        {
            // The set is rebuilt before notifying, so listeners that call PassesFilter see the new
            // instances.
            OnInstancesChanged();
            RaiseStateChanged();
        }

        private void OnInstancesChanged()
        {
            // Cleared first so that ids removed from the setting are dropped; duplicate ids from
            // Parse collapse into one entry in the set.
            _paperModelFilterInstances.Clear();

            foreach (var persistentId in PaperModelConvert.Parse(_paperModelFilterInstancesSetting.Value.Value))
            {
                _paperModelFilterInstances.Add(persistentId);
            }
        }

        private void RaiseStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
