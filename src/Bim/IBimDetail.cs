namespace Eltador.ViewModels.Bim;

/// <summary>
/// One row of a BIM element's details: a property or a group of properties.
/// </summary>
public interface IBimDetail
{
}
