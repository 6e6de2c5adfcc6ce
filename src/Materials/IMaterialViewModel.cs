using System;
using Eltador.Cad.Materials;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.Materials;

/// <summary>
/// Allows getting or setting the material for a view reactor.
/// </summary>
internal interface IMaterialViewModel
{
    void LoadMaterial(Material material);
    void UpdateMaterial(Material material);
    ICurrentSingleSetting<bool> IsEnabled { get; }
    /// <summary>
    /// Disposing the returned scope ends the loading state.
    /// </summary>
    IDisposable CreateLoadingScope();
}
