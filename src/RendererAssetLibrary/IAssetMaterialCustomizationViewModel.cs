/*
 * Exposes the material customization of one submesh key: whether it is customized, a preview
 * material, its data as an optional pair with the key, and a reset.
 */
using Eltador.ViewModels.Assets.Customization;
using System;

namespace Eltador.ViewModels.RendererAssetLibrary
{
    public interface IAssetMaterialCustomizationViewModel
    {
        event EventHandler StateChanged;

        bool IsCustomized { get; }

        /// <summary>
        /// Settable only during object initialization.
        /// </summary>
        int Index { get; init; }
        Eltador.SceneModel.Material Preview { get; }

        ((short, short) SubmeshKey, IMaterialCustomizationData)? GetData();

        void ResetData();

        bool IsMultiValue { get; }

        (short, short) SubmeshKey { get; }
    }
}
