/*
 * Pairs a display name with a material type; GenericTypeViewModel builds a new default-type entry,
 * with the localized default name, on every read.
 */
using Eltador.Cad.Materials;
using Eltador.Localization;

namespace Eltador.ViewModels.Materials {
    public class MaterialTypeViewModel {
        public string DisplayName { get; }
        public MaterialType Type { get; }

        public MaterialTypeViewModel(string displayName, MaterialType type) {
            DisplayName = displayName;
            Type = type;
        }

        public static MaterialTypeViewModel GenericTypeViewModel
            => new MaterialTypeViewModel(MaterialEditor.MaterialType_Default_Name, MaterialType.Default);
    }
}
