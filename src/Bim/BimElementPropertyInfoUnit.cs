namespace Eltador.ViewModels.Bim;

/// <summary>
/// Property info unit for ui of bim element properties.
/// </summary>
/// <param name="DisplayName">The name of the property.</param>
/// <param name="DisplayValue">The value of the property.</param>
public sealed record BimElementPropertyInfoUnit(string DisplayName, string DisplayValue);
