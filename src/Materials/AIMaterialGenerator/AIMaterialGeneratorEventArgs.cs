using System;
using Eltador.FileFormats.ExchangeableMaterials;

namespace Eltador.ViewModels.Materials.AIMaterialGenerator;

/// <summary>
/// Provides data for material generator events.
/// </summary>
public class AIMaterialGeneratorEventArgs : EventArgs
{
    /// <summary>
    /// The material is required by handlers and is exposed unchanged through Material.
    /// </summary>
    public AIMaterialGeneratorEventArgs(ExchangeableMaterial material)
    {
        Material = material;
    }

    /// <summary>
    /// Gets a value containing the exchangeable material.
    /// </summary>
    public ExchangeableMaterial Material { get; }
}
