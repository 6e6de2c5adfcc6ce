/*
 * Event data that carries a single PresetReference, set once in the constructor.
 */
using System;

namespace Eltador.EltadorSettings
{
    public class PresetSavedEventArgs : EventArgs
    {
        public PresetReference Preset { get; }

        public PresetSavedEventArgs(PresetReference preset)
        {
            Preset = preset;
        }
    }
}
