/*
 * A serializable bundle of everything stored for one view: favorite flag, view reference, visual
 * settings, sun position and light preset.
 */
using System;

namespace Eltador.ViewModels.EltadorViews;

[Serializable]
public class EltadorViewData
{
    public FavoriteState FavoriteState { get; set; }
    public ViewReference ViewReference { get; set; }
    public PresetSettingsSource VisualSettings { get; set; }
    public ViewSunPosition SunPosition { get; set; }
    public LightPresetSource LightPresetData { get; set; }
}
