using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using System.Collections.Immutable;

namespace Eltador.ViewModels
{
    /// <summary>
    /// Allows to track changes made to material over corresponding <see cref="IModifiableCadMaterialItem"/>.
    /// </summary>
    internal interface ICadMaterialItem
    {
        /// <summary>
        /// Updates all alternative materials for this during export.
        /// </summary>
        /// <param name="newValue">New value of <see cref="IModifiableCadMaterialItem.UpdateAlternativeMaterials"/>.</param>
        void UpdateAlternativeMaterials(bool newValue);

        /// <summary>
        /// Receives the full new material map keyed by flat world id; the dictionary is immutable
        /// and can be stored without copying.
        /// </summary>
        void OnMaterialsChanged(ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> newWorldGraphMaterials);
    }
}
