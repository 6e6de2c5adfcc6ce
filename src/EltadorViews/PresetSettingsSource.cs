/*
 * Versioned data naming a preset by Guid and an optional name. Its parameterless constructor
 * satisfies the new() constraint of TypeRepository.Add.
 */
using System;

namespace Eltador.ViewModels.EltadorViews
{
    public class PresetSettingsSource : IVersionableData
    {
        public PresetSettingsSource()
        {
        }

        public PresetSettingsSource(Guid identifier, string? name)
        {
            Identifier = identifier;
            Name = name;
        }

        public Guid Identifier { get; set; }
        public string? Name { get; set; }

        public string TypeName => "Preset";
        public int Version => 1;
    }
}
