using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

/// <summary>
/// Element data returned after interaction.
/// </summary>
public readonly record struct BimElementItemData(string Name, IBimElement BimElement);
