/*
 * Wraps one CAD view as an item for display, pairing it with its favorite flag, linked presets,
 * optional sun position and a duplicate-name flag, while name and project name are read live from
 * the view and its document.
 */
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using static Eltador.RendererApi.EltadorAPI;
using Eltador.ViewModels.EltadorViews;

namespace Eltador.ViewModels.ViewManagement
{
    public class ViewItemViewModel
    {
        public ViewItemViewModel(ICadView view,
                                 bool editingEnabled,
                                 bool hasDuplicateName,
                                 bool isFavorite,
                                 PresetReference? linkedPreset,
                                 LightPresetReference linkedLightPreset,
                                 TimeData? sunPosition)
        {
            View = view;
            // A view whose name is shared with another view is never editable, so editingEnabled
            // true with hasDuplicateName true yields false.
            EditingEnabled = editingEnabled && !hasDuplicateName;
            IsFavorite = isFavorite;
            LinkedPreset = linkedPreset;
            LinkedLightPreset = linkedLightPreset;
            SunPosition = sunPosition;
            HasDuplicateName = hasDuplicateName;
        }

        public ICadView View { get; }

        public string Name => View.Name;

        public ICadDocument Document => View.Document;
        /// <summary>
        /// Falls back to the localized untitled name when the document has no name.
        /// </summary>
        public string ProjectName => Document.Name ?? Localization.Miscellaneous.Untitled_Name;
        public bool IsFavorite { get; }
        public bool EditingEnabled { get; }
        public bool HasDuplicateName { get; }

        /// <summary>
        /// Only the general preset counts here; a linked light preset alone does not make the item
        /// linked.
        /// </summary>
        public bool IsLinked => LinkedPreset is not null;
        public PresetReference? LinkedPreset { get; }
        public LightPresetReference LinkedLightPreset { get; }

        /// <summary>
        /// True only when a sun position was supplied to the constructor.
        /// </summary>
        public bool HasExplicitSunPosition => SunPosition.HasValue;
        public TimeData? SunPosition { get; }
    }
}
