namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Asset categories that can be selected as a whole for the paper-model filter.
/// </summary>
[Flags]
public enum PaperModelFilterCategories
{
    None = 0,
    Vegetation = 1,
    People = 2,
    Vehicles = 4,
    Furniture = 8
}
